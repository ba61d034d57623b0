/*
 * About dialog that loads and saves the persisted show-about preference, opens external pages
 * through the shell, and shows the full-version button only in the free edition.
 */
using System.Windows;

namespace ReversibleMosaic {
    /// <summary>
    /// Interaction logic for About.xaml
    /// </summary>
    public partial class About : Window {
        public About() {
            InitializeComponent ();

            // Outside the free edition the button is collapsed, so it also takes no layout space.
            if (Glb.freeVersion == false) {
                buttonFullVersion.Visibility = Visibility.Collapsed;
            }
        }

        private void Window_Loaded (object sender, RoutedEventArgs e) {
            checkShowAbout.IsChecked = Settings.Default.showAboutV1_0;
        }

        private void checkShowAbout_Click (object sender, RoutedEventArgs e) {
            // Saved right away, so the choice persists however the dialog is later closed.
            Settings.Default.showAboutV1_0 = checkShowAbout.IsChecked.Value;
            Settings.Default.Save ();
        }

        private void buttonOK_Click (object sender, RoutedEventArgs e) {
            Close ();
        }

        private void buttonWeb_Click (object sender, RoutedEventArgs e) {
            // Opens the address held in the window's "website" resource.
            System.Diagnostics.Process.Start (this.TryFindResource ("website") as string);
        }

        private void buttonFullVersion_Click(object sender, RoutedEventArgs e) {
            System.Diagnostics.Process.Start ("https://www.microsoft.com/store/apps/STORE_PRODUCT_ID");
        }
    }
}
