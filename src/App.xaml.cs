using System.Windows;

namespace Cyrera
{
    public partial class App : Application
    {
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            SplashWindow splashWindow = new SplashWindow();
            splashWindow.Show();

            // The splash screen stays up for three seconds before the login window appears.
            await Task.Delay(3000);

            LoginWindow loginWindow = new LoginWindow();
            // The login window becomes MainWindow before the splash closes, so the app does not
            // shut down when the splash closes.
            MainWindow = loginWindow;
            loginWindow.Show();

            splashWindow.Close();
        }
    }
}
