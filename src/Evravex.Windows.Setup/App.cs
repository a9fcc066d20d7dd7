/*
 * Routes the installer's command-line modes at startup. /uninstall and /uninstall-silent copy the
 * uninstaller and exit, /uninstall-worker does the removal, /silent installs without UI and
 * reports the outcome through the exit code, and no arguments opens the install window. Only the
 * first argument picks the mode, and case is ignored.
 */
using System.IO;
using System.Windows;

namespace Evravex.Windows.Setup;

public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        if (e.Args.Length > 0 && e.Args[0].Equals("/uninstall", StringComparison.OrdinalIgnoreCase))
        {
            InstallerOperations.BeginUninstall(false);
            Shutdown();
            return;
        }

        if (e.Args.Length > 0 && e.Args[0].Equals("/uninstall-silent", StringComparison.OrdinalIgnoreCase))
        {
            InstallerOperations.BeginUninstall(true);
            Shutdown();
            return;
        }

        // The worker form needs exactly four arguments: mode, parent process id, target folder and
        // a boolean. A non-numeric id matches no mode and ends at the window.
        if (e.Args.Length == 4
            && e.Args[0].Equals("/uninstall-worker", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(e.Args[1], out var processId))
        {
            var silent = bool.TryParse(e.Args[3], out var silentMode) && silentMode;
            InstallerOperations.RunUninstallWorker(processId, e.Args[2], silent);
            Shutdown();
            return;
        }

        if (e.Args.Length > 0 && e.Args[0].Equals("/silent", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                await InstallerOperations.InstallAsync(desktopShortcut: false, _ => { });
                Shutdown(0);
            }
            catch (Exception ex)
            {
                // A silent run has no UI, so the full exception goes to a temp-folder log and exit
                // code 1 signals failure.
                File.WriteAllText(Path.Combine(Path.GetTempPath(), "EVRAVEX-setup-error.log"), ex.ToString());
                Shutdown(1);
            }
            return;
        }

        var window = new MainWindow();
        MainWindow = window;
        window.Show();
    }
}
