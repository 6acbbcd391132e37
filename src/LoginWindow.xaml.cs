/*
 * Login screen that requires choosing the admin or cashier mode before a password is accepted. The
 * Enter key and the login button both go through TryLogin, which checks the password against the
 * one stored for that mode. On success it opens the matching main window and closes itself. Stored
 * passwords are reloaded at startup, after the password editor closes, and before every attempt. A
 * demo banner is shown or hidden from the licence state when the window is built.
 */
using System.Windows;

namespace Cyrera
{
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// Empty means no mode has been picked yet, and TryLogin refuses to check a password; the
        /// buttons set it to "admin" or "cashier", the only values TryLogin acts on.
        /// </summary>
        private string selectedMode = "";

        public LoginWindow()
        {
            InitializeComponent();

            Services.PasswordManager.LoadPasswords();

            bool demoActive = Services.LicenseManager.IsDemoMode();

            if (demoActive)
            {
                DemoInfoBorder.Visibility = Visibility.Visible;
            }
            else
            {
                DemoInfoBorder.Visibility = Visibility.Collapsed;
            }
        }

        private void AdminMode_Click(object sender, RoutedEventArgs e)
        {
            // Switching mode clears the error and the typed password, so a password entered for
            // the other role is not submitted under this one.
            selectedMode = "admin";
            SelectedModeText.Text = "Вхід: Адміністратор";
            ErrorText.Text = "";
            PasswordBox.Password = "";
            PasswordBox.Focus();
        }

        private void CashierMode_Click(object sender, RoutedEventArgs e)
        {
            selectedMode = "cashier";
            SelectedModeText.Text = "Вхід: Продавець / Каса";
            ErrorText.Text = "";
            PasswordBox.Password = "";
            PasswordBox.Focus();
        }

        private void PasswordBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                TryLogin();
            }
        }

        private void Login_Click(object sender, RoutedEventArgs e)
        {
            TryLogin();
        }

        /// <summary>
        /// The password editor opens only when the owner check dialog returns true; cancelling or
        /// closing it yields false or null and nothing happens.
        /// </summary>
        private void Passwords_Click(object sender, RoutedEventArgs e)
        {
            OwnerPasswordCheckWindow checkWindow = new OwnerPasswordCheckWindow();

            bool? result = checkWindow.ShowDialog();

            if (result != true)
            {
                return;
            }

            PasswordWindow window = new PasswordWindow();
            window.ShowDialog();

            // Reloaded so edited passwords are in memory straight away.
            Services.PasswordManager.LoadPasswords();
        }

        private void Ownership_Click(object sender, RoutedEventArgs e)
        {
            OwnershipWindow window = new OwnershipWindow();
            window.ShowDialog();
        }

        private void TryLogin()
        {
            if (selectedMode == "")
            {
                ErrorText.Text = "Спочатку виберіть Адміністратор або Продавець";
                return;
            }

            // Reloaded on every attempt so passwords saved by another window since the last load
            // are used.
            Services.PasswordManager.LoadPasswords();

            string inputPassword = PasswordBox.Password;

            if (selectedMode == "admin")
            {
                if (Services.PasswordManager.Verify(inputPassword, Services.PasswordManager.AdminPassword))
                {
                    MainWindow mainWindow = new MainWindow();
                    mainWindow.Show();
                    this.Close();
                }
                else
                {
                    // On failure the mode stays selected and only the password is cleared, so the
                    // user can retype at once.
                    ErrorText.Text = "Невірний пароль адміністратора";
                    PasswordBox.Password = "";
                    PasswordBox.Focus();
                }
            }

            if (selectedMode == "cashier")
            {
                if (Services.PasswordManager.Verify(inputPassword, Services.PasswordManager.CashierPassword))
                {
                    CashierWindow cashierWindow = new CashierWindow();
                    cashierWindow.Show();
                    this.Close();
                }
                else
                {
                    ErrorText.Text = "Невірний пароль продавця / касира";
                    PasswordBox.Password = "";
                    PasswordBox.Focus();
                }
            }
        }
    }
}
