/*
 * Starts the WPF app with invariant culture on the startup thread and as the default for new
 * threads. It then installs a handler for unhandled dispatcher exceptions and shows the main
 * window.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace CineAtlasSetup
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
            // The handler is registered before the window is constructed, so errors raised while
            // building the window are caught too.
            DispatcherUnhandledException += (s, ex) =>
            {
                ex.Handled = true;
                try
                {
                    System.IO.File.WriteAllText(System.IO.Path.Combine(
                        System.IO.Path.GetTempPath(), "CineAtlasSetup-error.log"), ex.Exception.ToString());
                }
                catch { }
                // Errors are marked handled, so the app keeps running. With the --render argument,
                // the process exits with code 2 and shows no dialog.
                if (Array.IndexOf(Environment.GetCommandLineArgs(), "--render") >= 0) { Shutdown(2); return; }
                MessageBox.Show("Unerwarteter Fehler: " + ex.Exception.GetBaseException().Message,
                    "CineAtlas Setup", MessageBoxButton.OK, MessageBoxImage.Error);
            };
            base.OnStartup(e);
            new MainWindow().Show();
        }
    }
}
