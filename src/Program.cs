/*
 * Starts the desktop app by setting up logging and checking for the WebView2 runtime on Windows.
 * It then opens a Photino window on the login page and passes each message from the page's script
 * to one MessageHandler, sending its reply back to that window. Fatal errors are logged and
 * rethrown, and the log is flushed however Main ends.
 */
using Backend.Infrastructure;
using Photino.NET;
using Serilog;
using SQLitePCL;
using System.Runtime.Versioning;

namespace Backend
{
    internal class Program
    {
        [STAThread]
        [SupportedOSPlatform("windows")]
        static void Main(string[] args)
        {
            // Logging is configured before the try block so the fatal handler and the final flush
            // in finally have a configured logger.
            BackendLogging.Configure(AppPaths.Default);
            try
            {
                Log.Information("Starting {ProductName} {Version}.", AppMetadata.ProductName, AppMetadata.DisplayVersion);
                // Returning here ends Main without opening a window; the check has already shown
                // the user a message box.
                if (OperatingSystem.IsWindows() && !WebView2RuntimePrerequisite.EnsurePresentOrNotifyUser())
                {
                    Log.Warning("WebView2 runtime prerequisite check failed.");
                    return;
                }
                // Initialize SQLite native provider
                Batteries_V2.Init();

                // Create backend session service
                var session = new Backend.Services.BackendSessionService();

                // Create message handler
                var messageHandler = new MessageHandler(session);

                // Start on login page
                var startPath = Path.Combine(AppPaths.InstallRoot, "wwwroot", "login.html");

                var window = new PhotinoWindow()
                    .SetTitle(AppMetadata.ProductName)
                    .SetUseOsDefaultSize(false)
                    .SetSize(1280, 800)
                    .Center();
                window.Maximized = true;
                if (File.Exists(AppMetadata.IconPath)) window.IconFile = AppMetadata.IconPath;
                
                // receiving messages from JS
                window.RegisterWebMessageReceivedHandler((sender, message) =>
                {
                    var win = sender as PhotinoWindow;
                    if (win is not null)
                    {
                        // Waits synchronously on the async handler, so the callback does not
                        // return until a response exists and each incoming message gets exactly
                        // one reply.
                        var response = messageHandler.HandleAsync(message).GetAwaiter().GetResult();
                        win.SendWebMessage(response);
                    }
                });

                window.Load(startPath);

                // Blocks until the window is closed, so Main and the logger stay alive for the
                // whole session.
                window.WaitForClose();
                Log.Information("Application closed.");
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Fatal application failure.");
                // Rethrowing keeps the failure visible to the process after it has been logged;
                // finally still flushes the log.
                throw;
            }
            finally
            {
                Log.CloseAndFlush();
            }
        }
    }
}
