/*
 * Starts the client: reads the run switches, reports an unhandled UI exception to the server
 * before the process ends, and opens the splash, which goes on to the login window. The settings
 * themselves are in App.Settings.cs.
 */
using System.Windows;
using System.Windows.Threading;
using PelsaNex.Client.Services;
using PelsaNex.Client.Views;

namespace PelsaNex.Client
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            ReadSwitches(e.Args);
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            new SplashWindow().Show();
        }

        private static void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // The report runs off the UI thread and gets a few seconds before the process ends.
            var ex = e.Exception;
            try
            {
                Task.Run(() => ApiService.Instance.ReportCrashAsync(ex.GetType().FullName ?? ex.GetType().Name, ex.Message, ex.StackTrace ?? ""))
                    .Wait(TimeSpan.FromSeconds(5));
            }
            catch { }
        }
    }
}
