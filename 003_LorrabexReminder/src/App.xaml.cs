using System;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Threading;
using System.Windows;
using LorrabexReminder.Views;

namespace LorrabexReminder
{
    public partial class App : Application
    {
        /// <summary>
        /// Held in a static field so the mutex handle, and with it ownership of the name, stays
        /// open for the whole process.
        /// </summary>
        private static Mutex? _singleInstance;
        /// <summary>
        /// The Local\ prefix scopes the mutex to the current session, so each logged-on user can
        /// run one copy.
        /// </summary>
        private const string MutexName = "Local\\LorrabexReminder_Singleton_9F2C1A7E";
        private const string PipeName = "LorrabexReminder_Singleton_Pipe_9F2C1A7E";

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // .NET 4.8 defaults to TLS 1.0, which modern HTTPS APIs reject.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls; } catch { }

            // Fresh install: no settings file yet -> pick UI language from
            // the OS culture so the user doesn't have to re-select a language
            // after updating. Later saves reuse this and never run this again.
            if (!File.Exists(AppPaths.SettingsFile))
            {
                UserSettings.Current.Language = Localization.DetectSystemLanguage();
                try { UserSettings.Current.Save(); } catch { }
            }

            // Cloud services (update server + reviews) live in the
            // shared Lorrabex.CloudServices.Wpf library. Provide our config
            // BEFORE any check touches the network.
            Lorrabex.CloudServices.Wpf.CloudServiceConfig.Active =
                new Lorrabex.CloudServices.Wpf.CloudServiceConfig
                {
                    ProductName = "Lorrabex Reminder",
                    CacheDir    = AppPaths.UpdateInfoDir,
                    DeviceId    = UserSettings.Current.DeviceId,
                    Version     = Branding.AppVersion,
                    IsPro       = false,
                    LanguageProvider = () => Localization.CurrentLanguage,
                    RatingProductId  = 5, // matches Product.Id on the cloud server
                    Logger           = new CloudLoggerAdapter(),
                };

            // Single instance. Startup launches add --tray, so a boot launch
            // and a manual launch can never coexist.
            _singleInstance = new Mutex(true, MutexName, out bool createdNew);
            // Another process already owns the mutex: hand it a SHOW request and exit before this
            // one creates a window or pipe server.
            if (!createdNew)
            {
                SignalExistingInstance();
                Shutdown();
                return;
            }
            StartSingleInstanceServer();

            TimeFormat.CaptureSystemClock();
            Localization.LoadLanguage(UserSettings.Current.Language);

            // Either flag turns on tray-only start; matching is exact apart from case.
            bool autostart = e.Args != null &&
                (ContainsArg(e.Args, "--tray") || ContainsArg(e.Args, "/autostart"));

            var main = new MainWindow { StartHidden = autostart };
            MainWindow = main;

            if (autostart)
            {
                // Autostart: stay in the tray only — never show the window.
                // Force handle creation now (no flash) so the tray icon exists even though the window never renders.
                try { new System.Windows.Interop.WindowInteropHelper(main).EnsureHandle(); } catch (Exception ex) { Logger.Write("App", "EnsureHandle failed (tray start): " + ex.Message); }
            }
            else
            {
                main.Show();
            }

            // Last-resort handler so an unexpected UI exception can't silently kill the app.
            DispatcherUnhandledException += (_, args) =>
            {
                // Marking it handled stops WPF from ending the process; the exception is logged.
                Logger.Write("App", "Unhandled UI exception: " + args.Exception);
                args.Handled = true; // keep the timer + tray alive
            };

            Exit += (_, __) =>
            {
                // The process is ending, so a failed release is ignored.
                try { _singleInstance?.ReleaseMutex(); } catch { }
            };
        }

        private void StartSingleInstanceServer()
        {
            _ = System.Threading.Tasks.Task.Run(() =>
            {
                while (true)
                {
                    try
                    {
                        // Each connection gets a new server instance (max 1) that is disposed
                        // after one message, so the loop is listening again for the next launch.
                        using var server = new NamedPipeServerStream(PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                        server.WaitForConnection();
                        using var reader = new StreamReader(server);
                        string? msg = reader.ReadLine();
                        // MainWindow may only be read on the UI thread, so it is read there.
                        if (msg?.Trim() == "SHOW")
                            Application.Current?.Dispatcher.Invoke(() => { if (MainWindow is MainWindow mw) mw.ShowFromTray(); });
                    }
                    catch
                    {
                        // The pause keeps a repeating failure, such as the pipe name being held
                        // elsewhere, from spinning the CPU.
                        Thread.Sleep(200);
                    }
                }
            });
        }

        private static void SignalExistingInstance()
        {
            try
            {
                using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out, PipeOptions.Asynchronous);
                // Waits at most 1000 ms; if the first copy isn't listening yet, the error is
                // swallowed and this launch still exits.
                client.Connect(1000);
                using var writer = new StreamWriter(client) { AutoFlush = true };
                writer.WriteLine("SHOW");
            }
            catch { }
        }

        private static bool ContainsArg(string[] args, string value)
        {
            foreach (var arg in args)
                if (string.Equals(arg, value, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }
    }
}
