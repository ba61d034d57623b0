/*
 * Stores two user-scoped settings, a language index and a flag, in one synchronized shared
 * instance. Each property reads and writes the base indexer under its own name.
 */
using System.Configuration;

namespace ReversibleMosaic {
    /// <summary>
    /// User settings, kept between runs.
    /// </summary>
    public sealed class Settings : ApplicationSettingsBase {
        /// <summary>
        /// Synchronized wraps the instance so calls from several threads can use it.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized (new Settings ());

        [UserScopedSetting]
        [DefaultSettingValue ("0")]
        public int languageIndex {
            get { return (int)this["languageIndex"]; }
            set { this["languageIndex"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue ("True")]
        public bool showAboutV1_0 {
            get { return (bool)this["showAboutV1_0"]; }
            set { this["showAboutV1_0"] = value; }
        }
    }
}
