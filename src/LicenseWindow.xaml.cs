/*
 * Dialog for license activation that shows this machine's hardware ID from LicenseManager and lets
 * the user copy it. It passes the typed code to LicenseManager.ActivateLicense and shows the
 * returned message in green on success or in red on failure.
 */
using Cyrera.Services;
using System.Windows;

namespace Cyrera
{
    public partial class LicenseWindow : Window
    {
        public LicenseWindow()
        {
            InitializeComponent();
            LicenseCodeBox.Focus();
            HardwareIdText.Text = "ID комп’ютера: " + LicenseManager.GetHardwareId();
        }

        private void CopyHardwareId_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(LicenseManager.GetHardwareId());
            StatusText.Foreground = System.Windows.Media.Brushes.Green;
            StatusText.Text = "ID компʼютера скопійовано";
        }

        private void Activate_Click(object sender, RoutedEventArgs e)
        {
            var ok = LicenseManager.ActivateLicense(LicenseCodeBox.Text, out var message);

            if (ok)
            {
                StatusText.Foreground = System.Windows.Media.Brushes.Green;
                StatusText.Text = message;
                // Only this path gives ShowDialog a true result, so a caller can tell that
                // activation succeeded.
                DialogResult = true;
                Close();
                return;
            }

            StatusText.Foreground = System.Windows.Media.Brushes.Red;
            StatusText.Text = message;
            // On failure the window stays open, and focus goes back to the code box so the user
            // can correct the code and retry.
            LicenseCodeBox.Focus();
        }
    }
}
