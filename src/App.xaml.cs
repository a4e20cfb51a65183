using System;
using System.Linq;
using System.Windows;

namespace ObdeDor
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Started with /test: the updates come from the test download addresses.
        /// </summary>
        public bool TestUri { get; private set; }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            TestUri = e.Args.Any(arg => string.Equals(arg, "/test", StringComparison.OrdinalIgnoreCase));

            DockWorksLogger.LogServerIPAddress = ObdeDor.Properties.Settings.Default.LogServerIPAddress;
            DockWorksLogger.LogServerPort = ObdeDor.Properties.Settings.Default.LogServerPort;
            EnvironmentHelper.IsLogEnabled = ObdeDor.Properties.Settings.Default.IsLogEnabled;
            EnvironmentHelper.CanManualUpgrade = ObdeDor.Properties.Settings.Default.CanManualUpgrade;

            // The program lives in the tray: the window is shown, so that SourceInitialized
            // starts DockWorks and Loaded builds the tray icon, but it stays out of sight.
            var window = new MainWindow
            {
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                ShowActivated = false,
                Width = 0,
                Height = 0,
                Left = SystemParameters.VirtualScreenLeft - 100,
                Top = SystemParameters.VirtualScreenTop - 100,
            };
            MainWindow = window;
            window.Show();
        }
    }
}
