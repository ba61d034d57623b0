/*
 * Static edition flag and version string shared across the application.
 */
namespace ReversibleMosaic {
    class Glb {
        public static bool freeVersion = true;
        public static string appVersion = "1.0";
    }
}
