/*
 * Chooses the launch path from the command line: without --silent it shows the setup window and
 * leaves shutdown to it; with --silent it runs the embedded setup and restarts the installed app
 * tray-only, exiting with 0 only when both succeed.
 */
using System;
using System.Windows;

namespace PochipetaSetupStub
{
    public partial class App : Application
    {
        private async void Application_Startup(object sender, StartupEventArgs e)
        {
            var mode = InstallerPolicy.ParseArguments(e.Args);
            if (mode == InstallerLaunchMode.Interactive)
            {
                var window = new SetupWindow();
                MainWindow = window;
                window.Show();
                return;
            }

            int exitCode;
            try
            {
                exitCode = await EmbeddedSetupRunner.RunAsync();
                // A zero setup code still becomes 1 when the tray-only restart fails.
                if (exitCode == 0 && !InstalledApplicationLauncher.RestartTrayOnly())
                {
                    exitCode = 1;
                }
            }
            catch
            {
                exitCode = 1;
            }
            Shutdown(InstallerPolicy.DetermineExitCode(false, exitCode));
        }
    }
}
