/*
 * Drives the interactive install through a small state machine: Confirmation, Installing, then
 * Completed or Failed. The main button starts the embedded setup, then restarts the installed app
 * tray-only off the UI thread. On the next click it exits with 0 after showing the app window, or
 * with 1 after a failure. The installing flag blocks closing the window during the run, and
 * shuttingDown lets Exit run only once.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;

namespace PochipetaSetupStub
{
    public partial class SetupWindow : Window
    {
        private enum SetupWindowState { Confirmation, Installing, Completed, Failed }
        private SetupWindowState state = SetupWindowState.Confirmation;
        private bool installing;
        private bool shuttingDown;

        public SetupWindow()
        {
            InitializeComponent();
            QuestionText.Text = $"ぽちペタ {CurrentVersion()} をインストールしますか？";
        }

        private async void InstallButton_Click(object sender, RoutedEventArgs e)
        {
            if (state == SetupWindowState.Completed)
            {
                InstalledApplicationLauncher.ShowWindow();
                Exit(InstallerPolicy.DetermineExitCode(false, 0));
                return;
            }
            if (state == SetupWindowState.Failed)
            {
                Exit(InstallerPolicy.DetermineExitCode(false, 1));
                return;
            }
            // Clicks while Installing are ignored; the button is also disabled then.
            if (state != SetupWindowState.Confirmation) return;

            state = SetupWindowState.Installing;
            // Both flags are set and Cancel is disabled before the await, so the window can
            // neither be cancelled nor closed while setup runs.
            installing = true;
            InstallButton.Content = "インストールしています…";
            InstallButton.IsEnabled = false;
            CancelButton.IsEnabled = false;
            InstallProgress.Visibility = Visibility.Visible;
            int exitCode;
            try
            {
                exitCode = await EmbeddedSetupRunner.RunAsync();
            }
            catch
            {
                exitCode = 1;
            }

            if (InstallerPolicy.DetermineExitCode(false, exitCode) == 0)
            {
                // RestartTrayOnly can block for several seconds while waiting on processes, so it
                // runs on the thread pool to keep the window responsive.
                var started = await Task.Run(InstalledApplicationLauncher.RestartTrayOnly);
                installing = false;
                if (!started)
                {
                    // Setup succeeded but the app could not be restarted; this is reported as code
                    // 1.
                    ShowFailedState(1);
                    return;
                }
                ShowCompletedState();
                return;
            }
            installing = false;
            ShowFailedState(exitCode);
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Exit(InstallerPolicy.DetermineExitCode(true, null));
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // When the capture path is set and the state variable equals done, the window shows
            // its completed layout for the snapshot without installing anything.
            if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("POCHIPETA_RENDER_CAPTURE_PATH")) &&
                string.Equals(Environment.GetEnvironmentVariable("POCHIPETA_SETUP_SCREENSHOT_STATE"), "done", StringComparison.OrdinalIgnoreCase))
            {
                ShowCompletedState();
            }
            SetupVisualCapture.CaptureIfRequested(this);
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (installing && !shuttingDown)
            {
                // Close requests during installation are refused unless Exit has already begun.
                e.Cancel = true;
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Closing the window by any route other than Exit, such as the title bar close button,
            // shuts down with code 1.
            if (!shuttingDown)
            {
                Exit(InstallerPolicy.DetermineExitCode(true, null));
            }
        }

        private void Exit(int exitCode)
        {
            // shuttingDown is set before Shutdown is called, so if the window then closes,
            // Window_Closed does not call Exit a second time.
            if (shuttingDown) return;
            shuttingDown = true;
            Application.Current.Shutdown(exitCode);
        }

        private static string CurrentVersion()
        {
            var attribute = typeof(SetupWindow).Assembly
                .GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
                .OfType<AssemblyInformationalVersionAttribute>()
                .FirstOrDefault();
            var version = attribute?.InformationalVersion ?? string.Empty;
            // Build metadata after '+' is dropped, so 1.2.3+abc123 becomes 1.2.3; a missing or
            // blank version shows as '-'.
            var metadataStart = version.IndexOf('+');
            if (metadataStart >= 0) version = version.Substring(0, metadataStart);
            return string.IsNullOrWhiteSpace(version) ? "-" : version;
        }

        private void ShowCompletedState()
        {
            state = SetupWindowState.Completed;
            QuestionText.Text = "インストールが完了しました";
            InstallLocationText.Visibility = Visibility.Collapsed;
            LaunchNoticeText.Visibility = Visibility.Collapsed;
            CompletionHintText.Visibility = Visibility.Visible;
            InstallProgress.Visibility = Visibility.Collapsed;
            CancelButton.Visibility = Visibility.Collapsed;
            InstallButton.Content = "OK";
            InstallButton.MinWidth = 96;
            InstallButton.IsEnabled = true;
            InstallButton.Focus();
        }

        private void ShowFailedState(int setupExitCode)
        {
            state = SetupWindowState.Failed;
            QuestionText.Text = $"インストールに失敗しました（コード {setupExitCode}）。もう一度お試しください";
            InstallLocationText.Visibility = Visibility.Collapsed;
            LaunchNoticeText.Visibility = Visibility.Collapsed;
            CompletionHintText.Visibility = Visibility.Collapsed;
            InstallProgress.Visibility = Visibility.Collapsed;
            CancelButton.Visibility = Visibility.Collapsed;
            InstallButton.Content = "閉じる";
            InstallButton.MinWidth = 96;
            InstallButton.IsEnabled = true;
            InstallButton.Focus();
        }
    }
}
