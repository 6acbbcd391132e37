using System.Windows;
using System.Windows.Threading;
using Cyrera.Services;

namespace Cyrera
{
    public partial class App : Application
    {
        /// <summary>
        /// Sends the monitor's HEARTBEAT event once an hour while the program runs.
        /// </summary>
        private readonly DispatcherTimer heartbeatTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromHours(1)
        };

        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // The START event is sent without waiting for it, so a slow or missing network does
            // not hold up the start.
            _ = DeviceMonitorService.SendStartEventAsync();

            heartbeatTimer.Tick += async (s, args) => await DeviceMonitorService.SendHeartbeatEventAsync();
            heartbeatTimer.Start();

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
