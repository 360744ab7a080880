/*
 * Gates application startup behind an optional update step and a license check before any window
 * appears. OnStartup first asks the update service whether a newer version exists, and shuts down
 * if the user accepts and the updater launches. Otherwise it builds license options that reuse the
 * same install root, version and display name, and opens the main window only when access is
 * granted. Shutdown mode stays explicit until the main window exists, then switches so that
 * closing that window ends the process.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using BelsaLia.Licensing;
using BelsaLia.Updates;

namespace TradeVideoCutter.WpfApp
{
    public partial class App : System.Windows.Application
    {
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Avoid exiting just because an informational dialog is closed before the main window exists.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            var updateOptions = new UpdateBootstrapOptions
            {
                AppId = "trade-video-cutter",
                ProductDisplayName = "Trade Video Cutter",
                InstallRoot = ResolveInstallRoot(),
                CurrentVersion = ResolveCurrentVersion(),
            };

            // A true result means the updater process has started, so the app exits at once rather
            // than running alongside it.
            var updateLaunched = await TryRunStartupUpdateAsync(updateOptions, "Trade Video Cutter");
            if (updateLaunched)
            {
                Shutdown();
                return;
            }

            var options = new LicenseBootstrapOptions
            {
                AppId = "trade-video-cutter",
                ProductDisplayName = "Trade Video Cutter",

                RequiredTier = LicenseTier.Tier2,

                UpdateInstallRoot = updateOptions.InstallRoot,
                UpdateCurrentVersion = updateOptions.CurrentVersion,
                UpdateProductDisplayName = updateOptions.ProductDisplayName,
            };

            // Stays false when the license check throws, so after the error dialog the app still
            // shuts down below.
            bool granted = false;
            try
            {
                granted = await LicenseGate.EnsureAccessAsync(options);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Could not verify access:\n" + ex.Message,
                    "Trade Video Cutter",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }

            if (!granted)
            {
                Shutdown();
                return;
            }

            // Close app when the main window is closed.
            var mainWindow = new MainWindow();
            MainWindow = mainWindow;
            // Switched only after MainWindow is assigned, so the mode has a window to watch;
            // dialogs shown earlier cannot end the app.
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            mainWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            mainWindow.Show();
        }

        /// <summary>
        /// Walks up from the executable's folder to the first directory, itself included, that
        /// contains an Updater subfolder; for example, with app\bin\x64 as base and an app\Updater
        /// folder, the result is app. If no such folder is found, it falls back to the parent of
        /// the base directory. When the base directory ends with a separator, GetParent returns
        /// that same directory without the trailing separator.
        /// </summary>
        private static string ResolveInstallRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (dir != null)
            {
                if (Directory.Exists(Path.Combine(dir.FullName, "Updater")))
                    return dir.FullName;
                dir = dir.Parent;
            }

            return Directory.GetParent(AppContext.BaseDirectory)?.FullName ?? AppContext.BaseDirectory;
        }

        private static string ResolveCurrentVersion()
        {
            return typeof(App).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";
        }

        /// <summary>
        /// Returns true only when the updater was actually launched. No update, a declined prompt,
        /// a launch failure or any exception all give false, and startup then continues to the
        /// license check.
        /// </summary>
        private static async Task<bool> TryRunStartupUpdateAsync(UpdateBootstrapOptions updateOptions, string windowTitle)
        {
            try
            {
                var checker = new UpdateCheckService(updateOptions);
                var updateResult = await checker.CheckForUpdateAsync();
                if (!updateResult.UpdateAvailable) return false;

                var answer = MessageBox.Show(
                    "A newer version (" + updateResult.LatestVersion + ") is available. Update now?\n\n" +
                    "The updater will request administrator permission, close running BelsaLia apps, " +
                    "update required files, then reopen them.",
                    windowTitle,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information);

                if (answer != MessageBoxResult.Yes) return false;

                // On failure the launcher's error text is shown, and startup carries on with the
                // current version.
                if (UpdaterLauncher.TryLaunch(updateOptions, 0, string.Empty, out var launchError))
                    return true;

                MessageBox.Show(
                    "A newer version is available, but the updater could not be opened:\n" + launchError,
                    windowTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return false;
            }
            catch
            {
                // Any failure while checking or prompting is swallowed, so an unreachable update
                // service never blocks the app.
                return false;
            }
        }
    }
}
