/*
 * Brings an installed application suite up to date from a remote JSON manifest, and separately
 * offers a newer installer for an externally installed recorder program. RunAsync drives the whole
 * flow in a fixed order. It makes sure the process is elevated, fetches the manifest and builds
 * per-package plans by comparing versions and file hashes. It then self-updates the updater
 * through a staged batch script if needed, asks for confirmation, closes running suite apps,
 * downloads and hash-checks each file into the install root, restarts the apps and finally handles
 * the installer offer. Every file path goes through ResolvePathInsideRoot, and every relative URL
 * is resolved against the manifest URI.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using BelsaLia.Updates;
using WinForms = System.Windows.Forms;

namespace BelsaLia.Updater;

internal sealed class UpdaterEngine
{
    /// <summary>
    /// Packages with this id are never copied in place: RunAsync routes them through the staged
    /// self-update, and ApplyPlansAsync skips them.
    /// </summary>
    private const string UpdaterAppId = "belsalia-updater";
    /// <summary>
    /// The environment variable wins only when it is non-empty after trimming; unset, empty or
    /// whitespace values fall back to the built-in metadata URL.
    /// </summary>
    private static readonly string TradeRecorderMetadataUrl =
        Environment.GetEnvironmentVariable("BELSALIA_TRADE_RECORDER_METADATA_URL")?.Trim() is { Length: > 0 } metadataUrl
            ? metadataUrl
            : "https://updates.example/trade-recorder-update.json";

    private readonly UpdaterOptions _options;
    /// <summary>
    /// Fetches only the suite manifest, with its own user agent and a 20-second timeout; all file
    /// and installer downloads go through _http instead.
    /// </summary>
    private readonly UpdateManifestClient _manifestClient;
    private readonly HttpClient _http;
    /// <summary>
    /// Base for ResolveDownloadUri, so relative file and installer URLs resolve against the
    /// manifest location; the constructor throws if ManifestUrl is not absolute.
    /// </summary>
    private readonly Uri _manifestUri;
    /// <summary>
    /// Full path computed once, so every prefix check, version lookup and relaunch argument uses
    /// the same spelling of the root.
    /// </summary>
    private readonly string _normalizedInstallRoot;

    /// <summary>
    /// Process names without the .exe extension, as Process.GetProcessesByName expects; both the
    /// old and the new player and cutter names are listed, so either generation gets closed.
    /// </summary>
    private static readonly string[] SuiteProcessNames =
    [
        "TradeMetricsApp",
        "TradeReviewPlayer",
        "TradeMetricsPlayer",
        "TradeVideoCutter",
        "TradeVideoCutter.WpfApp"
    ];

    public UpdaterEngine(UpdaterOptions options)
    {
        _options = options;
        _manifestClient = new UpdateManifestClient("BelsaLiaUpdater/1.0", TimeSpan.FromSeconds(20));
        _http = new HttpClient { Timeout = TimeSpan.FromMinutes(3) };
        _manifestUri = new Uri(_options.ManifestUrl, UriKind.Absolute);
        _normalizedInstallRoot = Path.GetFullPath(_options.InstallRoot);
    }

    /// <summary>
    /// Every early exit that is a user choice or a handled hand-off returns Ok with an empty
    /// message; only manifest, channel, apply and installer-download problems return Fail.
    /// </summary>
    public async Task<UpdaterRunResult> RunAsync(CancellationToken cancellationToken = default)
    {
        // When not elevated, EnsureElevated starts an elevated copy with the same arguments and
        // returns false, so this instance ends quietly and the copy does the work.
        if (!EnsureElevated())
        {
            return UpdaterRunResult.Ok(string.Empty);
        }

        // Created before any comparison, so later path resolution and file checks run against an
        // existing directory even on a first install.
        Directory.CreateDirectory(_normalizedInstallRoot);

        var manifest = await _manifestClient.FetchAsync(_options.ManifestUrl, cancellationToken).ConfigureAwait(false);
        if (manifest == null)
        {
            return UpdaterRunResult.Fail("Update manifest could not be loaded.");
        }

        // The channel check only applies when both sides name a channel; if either is blank, any
        // manifest is accepted.
        if (!string.IsNullOrWhiteSpace(_options.Channel) &&
            !string.IsNullOrWhiteSpace(manifest.Channel) &&
            !string.Equals(manifest.Channel, _options.Channel, StringComparison.OrdinalIgnoreCase))
        {
            return UpdaterRunResult.Fail(
                $"Update channel mismatch. Requested '{_options.Channel}', server returned '{manifest.Channel}'.");
        }

        // Plans hold only packages whose version is higher or whose files differ, so an empty list
        // means nothing in the suite needs touching.
        var plans = await BuildUpdatePlansAsync(manifest, cancellationToken).ConfigureAwait(false);
        // Any failure while reading the recorder metadata yields null, so a broken or unreachable
        // offer never blocks the suite update.
        var tradeRecorderOffer = await TryGetTradeRecorderDownloadOfferAsync(cancellationToken).ConfigureAwait(false);
        if (plans.Count == 0 && tradeRecorderOffer == null)
        {
            UpdaterDialogs.ShowMessage("You already have the latest version.", "BelsaLia Updater", WinForms.MessageBoxIcon.Information);
            return UpdaterRunResult.Ok(string.Empty);
        }

        // The updater package is looked up among the already filtered plans; SelectPackages keeps
        // it even when a single target app is requested.
        var updaterPackageUpdate = plans.FirstOrDefault(x =>
            string.Equals(x.Package.AppId, UpdaterAppId, StringComparison.OrdinalIgnoreCase));

        // The relaunched updater passes --self-updated 1, so this branch runs once; the second run
        // skips it and applies the remaining plans.
        if (updaterPackageUpdate != null && !_options.SelfUpdatedRelaunch)
        {
            var needSelfUpdate = UpdaterDialogs.ShowQuestion(
                "The updater needs to update itself before applying the rest of the update.\n\n" +
                "Continue?",
                "BelsaLia Updater");

            if (needSelfUpdate != WinForms.DialogResult.Yes)
            {
                return UpdaterRunResult.Ok(string.Empty);
            }

            // The staged copy happens after this process exits, through a detached script, so this
            // instance must return right away to let that script's wait loop finish.
            var selfUpdateResult = await TriggerSelfUpdateAndRelaunchAsync(updaterPackageUpdate.Package, cancellationToken).ConfigureAwait(false);
            if (!selfUpdateResult.Success)
            {
                return selfUpdateResult;
            }

            return UpdaterRunResult.Ok(string.Empty);
        }

        // With only the Trade Recorder offer there are no files to confirm and no apps to close.
        var confirmMessage = BuildConfirmationMessage(plans);
        // With only the recorder offer, the confirmation is treated as Yes so the flow moves on to
        // the offer dialog.
        var confirmation = plans.Count > 0 ? UpdaterDialogs.ShowQuestion(confirmMessage, "BelsaLia Updater") : WinForms.DialogResult.Yes;
        if (confirmation != WinForms.DialogResult.Yes)
        {
            return UpdaterRunResult.Ok(string.Empty);
        }

        // Apps are captured before closing so RestartApps can start them again later from their
        // recorded executable paths.
        var runningApps = plans.Count > 0 ? CaptureRunningSuiteApps() : new List<RunningSuiteApp>();
        if (runningApps.Count > 0)
        {
            var closeAppsPrompt = UpdaterDialogs.ShowQuestion(
                "The updater needs to close these running apps before updating:\n\n" +
                string.Join(Environment.NewLine, runningApps.Select(x => "- " + x.DisplayName)) +
                "\n\nContinue?",
                "BelsaLia Updater");

            if (closeAppsPrompt != WinForms.DialogResult.Yes)
            {
                return UpdaterRunResult.Ok(string.Empty);
            }
        }

        // Runs even with an empty list; it then does nothing, and the offer-only path reaches the
        // installer step.
        await CloseRunningAppsAsync(runningApps, cancellationToken).ConfigureAwait(false);

        // Failures from every package are gathered before returning, so the cleanup, the restarts
        // and the offer below run only when every file was replaced.
        var updateResult = await ApplyPlansAsync(plans, cancellationToken).ConfigureAwait(false);
        if (!updateResult.Success)
        {
            return updateResult;
        }

        // Tells a real suite update apart from a run whose only plan was the updater package,
        // which ApplyPlansAsync skipped; only a real update shows "Update successful."
        var appliedSuiteUpdate = plans.Any(x =>
            !string.Equals(x.Package.AppId, UpdaterAppId, StringComparison.OrdinalIgnoreCase));

        // Runs after the new files are in place; RestartApps depends on it, because the old player
        // executable removed here is swapped for its replacement when restarting.
        CleanupLegacyFiles();
        RestartApps(runningApps);

        // Runs last so any installer download happens after the suite apps are already restarted;
        // a declined or absent offer returns success with Downloaded false.
        var trDownloadResult = await HandleTradeRecorderOfferAsync(tradeRecorderOffer, cancellationToken).ConfigureAwait(false);
        if (!trDownloadResult.Success)
        {
            return UpdaterRunResult.Fail(trDownloadResult.Message);
        }

        // Without a suite update, the recorder download is the only news, so its path list is
        // shown instead of the generic success message.
        if (!appliedSuiteUpdate)
        {
            if (trDownloadResult.Downloaded)
            {
                UpdaterDialogs.ShowMessage(trDownloadResult.Message, "BelsaLia Updater", WinForms.MessageBoxIcon.Information);
            }

            return UpdaterRunResult.Ok(string.Empty);
        }

        UpdaterDialogs.ShowMessage("Update successful.", "BelsaLia Updater", WinForms.MessageBoxIcon.Information);
        return UpdaterRunResult.Ok(string.Empty);
    }

    /// <summary>
    /// Returns true only when already in the Administrator role; in every other case this instance
    /// should stop, whether or not the elevated relaunch started.
    /// </summary>
    private bool EnsureElevated()
    {
        if (IsRunningAsAdministrator())
        {
            return true;
        }

        try
        {
            var exePath = WinForms.Application.ExecutablePath;
            if (string.IsNullOrWhiteSpace(exePath))
            {
                throw new InvalidOperationException("Could not resolve updater executable path.");
            }

            // The "runas" verb with UseShellExecute asks Windows for elevation; the relaunch keeps
            // the self-updated flag so an elevated second run does not offer self-update again.
            var startInfo = new ProcessStartInfo
            {
                FileName = exePath,
                Arguments = BuildRelaunchArgs(_options.SelfUpdatedRelaunch),
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = Path.GetDirectoryName(exePath) ?? _normalizedInstallRoot
            };

            // Declining the elevation prompt makes Process.Start throw, which lands in the catch
            // below and shows the warning.
            Process.Start(startInfo);
            return false;
        }
        catch (Exception ex)
        {
            UpdaterDialogs.ShowMessage(
                "Administrator permission is required to update files in Program Files.\n\n" + ex.Message,
                "BelsaLia Updater",
                WinForms.MessageBoxIcon.Warning);
            return false;
        }
    }

    /// <summary>
    /// For each selected package it reads the local version from the launch executable, normalises
    /// the remote version and hashes the local files. A package is planned if either check finds a
    /// difference, so a same-version package with a corrupted file is still repaired.
    /// </summary>
    private async Task<List<PackageUpdatePlan>> BuildUpdatePlansAsync(
        UpdateManifest manifest,
        CancellationToken cancellationToken)
    {
        var plans = new List<PackageUpdatePlan>();
        var packages = SelectPackages(manifest).ToList();

        foreach (var package in packages)
        {
            var localVersion = ResolveLocalVersion(package);
            // If the version text cannot be normalised, the raw manifest string is compared as it
            // stands.
            var remoteVersion = VersionUtil.NormalizeVersionText(package.Version) ?? package.Version;
            var newerVersion = VersionUtil.IsRemoteVersionHigher(
                remoteVersion,
                localVersion);

            var filesToUpdate = await GetFilesNeedingUpdateAsync(package, cancellationToken).ConfigureAwait(false);

            if (newerVersion || filesToUpdate.Count > 0)
            {
                plans.Add(new PackageUpdatePlan
                {
                    Package = package,
                    LocalVersion = localVersion,
                    RemoteVersion = remoteVersion,
                    FilesToUpdate = filesToUpdate
                });
            }
        }

        return plans;
    }

    /// <summary>
    /// A blank target or "all" (in any case) selects every package. Any other value keeps that app
    /// id plus the updater package, so the updater can still update itself when a single app is
    /// targeted.
    /// </summary>
    private IEnumerable<UpdatePackageManifest> SelectPackages(UpdateManifest manifest)
    {
        if (string.IsNullOrWhiteSpace(_options.TargetAppId) ||
            string.Equals(_options.TargetAppId, "all", StringComparison.OrdinalIgnoreCase))
        {
            return manifest.Packages;
        }

        return manifest.Packages.Where(x =>
            string.Equals(x.AppId, _options.TargetAppId, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(x.AppId, UpdaterAppId, StringComparison.OrdinalIgnoreCase));
    }

    private string ResolveLocalVersion(UpdatePackageManifest package)
    {
        if (string.IsNullOrWhiteSpace(package.LaunchRelativePath))
        {
            return "0.0.0.0";
        }

        var launchPath = ResolvePathInsideRoot(_normalizedInstallRoot, package.LaunchRelativePath);
        if (string.IsNullOrWhiteSpace(launchPath) || !File.Exists(launchPath))
        {
            return "0.0.0.0";
        }

        // ProductVersion is preferred; FileVersion is used only when ProductVersion cannot be
        // normalised.
        var info = FileVersionInfo.GetVersionInfo(launchPath);
        return VersionUtil.NormalizeVersionText(info.ProductVersion) ??
               VersionUtil.NormalizeVersionText(info.FileVersion) ??
               "0.0.0.0";
    }

    // ---------------------------------------------------------------------------
    // Local file comparison
    // ---------------------------------------------------------------------------
    private async Task<List<UpdateFileManifest>> GetFilesNeedingUpdateAsync(
        UpdatePackageManifest package,
        CancellationToken cancellationToken)
    {
        // Files are checked one after another, so a large package hashes its local files
        // sequentially; cancellation is checked between files.
        var result = new List<UpdateFileManifest>();

        foreach (var file in package.Files)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (await NeedsUpdateAsync(file, cancellationToken).ConfigureAwait(false))
            {
                result.Add(file);
            }
        }

        return result;
    }

    /// <summary>
    /// Returns true when the destination is missing or when a path resolves outside the install
    /// root; ApplyPackageFilesAsync then reports such a path as rejected rather than downloading
    /// it.
    /// </summary>
    private async Task<bool> NeedsUpdateAsync(UpdateFileManifest file, CancellationToken cancellationToken)
    {
        var destinationPath = ResolvePathInsideRoot(_normalizedInstallRoot, file.Path);

        // File does not exist at all — definitely needs download
        if (string.IsNullOrWhiteSpace(destinationPath) || !File.Exists(destinationPath))
        {
            return true;
        }

        // Quick check: size mismatch means definitely needs update
        var localInfo = new FileInfo(destinationPath);
        // Comparing lengths first avoids hashing files that obviously differ; only equal-sized
        // files pay for a full SHA-256 read.
        if (localInfo.Length != file.Size)
        {
            return true;
        }

        // Size matches — hash the local file to confirm
        var localHash = await ComputeSha256HexAsync(destinationPath, cancellationToken).ConfigureAwait(false);
        // ComputeSha256HexAsync yields lowercase hex, so the comparison ignores case to accept
        // uppercase hashes from the manifest.
        return !string.Equals(localHash, file.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    // ---------------------------------------------------------------------------
    // Running app detection
    // ---------------------------------------------------------------------------

    private static List<RunningSuiteApp> CaptureRunningSuiteApps()
    {
        // The updater's own process is excluded in case it shares a name with a suite app; keying
        // by process id keeps a process that matches two names from being listed twice.
        var currentPid = Process.GetCurrentProcess().Id;
        var running = new Dictionary<int, RunningSuiteApp>();

        foreach (var processName in SuiteProcessNames)
        {
            foreach (var process in Process.GetProcessesByName(processName))
            {
                if (process.Id == currentPid || running.ContainsKey(process.Id))
                {
                    continue;
                }

                running[process.Id] = new RunningSuiteApp
                {
                    ProcessId = process.Id,
                    ProcessName = process.ProcessName,
                    ExecutablePath = TryGetProcessPath(process),
                    DisplayName = process.ProcessName
                };
            }
        }

        return [.. running.Values];
    }

    private static string TryGetProcessPath(Process process)
    {
        try
        {
            // Reading MainModule can throw for processes that cannot be inspected; an empty path
            // then makes RestartApps skip that app.
            return process.MainModule?.FileName ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Each app first gets a polite close (up to 8 seconds), then a kill (up to 5 seconds). Every
    /// exception inside the try is swallowed, including a process that vanished before
    /// GetProcessById and a cancellation raised during the waits.
    /// </summary>
    private async Task CloseRunningAppsAsync(List<RunningSuiteApp> runningApps, CancellationToken cancellationToken)
    {
        foreach (var app in runningApps)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                using var process = Process.GetProcessById(app.ProcessId);
                if (process.HasExited)
                {
                    continue;
                }

                // CloseMainWindow returns false when there is no main window to post to; the wait
                // is then skipped and the exit check below falls straight through to Kill.
                if (process.CloseMainWindow())
                {
                    await Task.Run(() => process.WaitForExit(8000), cancellationToken).ConfigureAwait(false);
                }

                if (!process.HasExited)
                {
                    process.Kill();
                    await Task.Run(() => process.WaitForExit(5000), cancellationToken).ConfigureAwait(false);
                }
            }
            catch
            {
                // best effort
            }
        }
    }

    // ---------------------------------------------------------------------------
    // Apply update
    // ---------------------------------------------------------------------------

    private async Task<UpdaterRunResult> ApplyPlansAsync(List<PackageUpdatePlan> plans, CancellationToken cancellationToken)
    {
        var failures = new List<string>();

        foreach (var plan in plans)
        {
            // The updater package was either staged by the self-update or is already current after
            // the relaunch, so it is never written into the running updater's folder here.
            if (string.Equals(plan.Package.AppId, UpdaterAppId, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Only the files found to differ are downloaded, not the whole package.
            var result = await ApplyPackageFilesAsync(plan.Package, plan.FilesToUpdate, cancellationToken).ConfigureAwait(false);
            if (!result.Success)
            {
                failures.Add(result.Message);
            }
        }

        if (failures.Count > 0)
        {
            return UpdaterRunResult.Fail(string.Join(Environment.NewLine, failures));
        }

        return UpdaterRunResult.Ok(string.Empty);
    }

    // ---------------------------------------------------------------------------
    // Trade Recorder offer
    // ---------------------------------------------------------------------------

    private async Task<TradeRecorderOffer?> TryGetTradeRecorderDownloadOfferAsync(CancellationToken cancellationToken)
    {
        // Returns an offer only if the metadata loads, names a version and installer URL, the
        // program is installed at the detect path, and the remote version is higher. Every other
        // case, and any exception, gives null.
        try
        {
            using var response = await _http.GetAsync(TradeRecorderMetadataUrl, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            using var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            var manifest = await JsonSerializer.DeserializeAsync<TradeRecorderInstallerManifest>(stream, cancellationToken: cancellationToken)
                .ConfigureAwait(false);

            if (manifest == null || string.IsNullOrWhiteSpace(manifest.Version) || string.IsNullOrWhiteSpace(manifest.InstallerUrl))
            {
                return null;
            }

            // With no detect path in the metadata, the default 64-bit install location under
            // Program Files is used; a supplied path may contain %VAR% environment references.
            var detectPath = string.IsNullOrWhiteSpace(manifest.DetectExecutablePath)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Trade Recorder", "bin", "64bit", "TradeRecorder.exe")
                : Environment.ExpandEnvironmentVariables(manifest.DetectExecutablePath);

            if (!File.Exists(detectPath))
            {
                return null;
            }

            var info = FileVersionInfo.GetVersionInfo(detectPath);
            var localVersion = VersionUtil.NormalizeVersionText(info.ProductVersion) ??
                               VersionUtil.NormalizeVersionText(info.FileVersion) ??
                               "0.0.0.0";

            var remoteVersion = VersionUtil.NormalizeVersionText(manifest.Version) ?? manifest.Version;
            // An installed copy at the same or a higher version produces no offer, so the dialog
            // is shown only for a real upgrade.
            if (!VersionUtil.IsRemoteVersionHigher(remoteVersion, localVersion))
            {
                return null;
            }

            // Resolved here only to derive a file name; HandleTradeRecorderOfferAsync resolves the
            // raw URL again when it downloads.
            var downloadUri = ResolveDownloadUri(manifest.InstallerUrl);
            var fileName = string.IsNullOrWhiteSpace(manifest.InstallerFileName)
                ? Path.GetFileName(downloadUri.LocalPath)
                : Path.GetFileName(manifest.InstallerFileName);

            // Empty names, "." and "..", and names with invalid characters fall back to a fixed
            // installer name. Path.GetFileName above has already removed any directory part of a
            // supplied name.
            if (string.IsNullOrWhiteSpace(fileName) ||
                fileName is "." or ".." ||
                fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                fileName = "TradeRecorder-installer.exe";
            }

            return new TradeRecorderOffer
            {
                DisplayName = string.IsNullOrWhiteSpace(manifest.DisplayName) ? "Trade Recorder" : manifest.DisplayName,
                DetectExecutablePath = detectPath,
                LocalVersion = localVersion,
                RemoteVersion = remoteVersion,
                InstallerUrl = manifest.InstallerUrl,
                InstallerFileName = fileName
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Downloads the installer once to a temp file and copies it to each chosen folder, then
    /// deletes the temp file in every case. Nothing is run or installed; the result only reports
    /// where the copies went or why the download failed.
    /// </summary>
    private async Task<TradeRecorderDownloadResult> HandleTradeRecorderOfferAsync(TradeRecorderOffer? offer, CancellationToken cancellationToken)
    {
        if (offer == null)
        {
            return TradeRecorderDownloadResult.None();
        }

        var choice = ShowTradeRecorderDownloadChoice(offer);
        if (!choice.DownloadToDesktop && !choice.DownloadToDownloads)
        {
            return TradeRecorderDownloadResult.None();
        }

        // Case-insensitive, so two choices that resolve to the same path are written once and
        // listed once.
        var destinations = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (choice.DownloadToDesktop)
        {
            var desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            destinations.Add(Path.Combine(desktopPath, offer.InstallerFileName));
        }

        if (choice.DownloadToDownloads)
        {
            var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // Downloads is built as UserProfile plus "Downloads"; a relocated Downloads folder is
            // not detected.
            var downloadsPath = Path.Combine(userProfile, "Downloads");
            destinations.Add(Path.Combine(downloadsPath, offer.InstallerFileName));
        }

        if (destinations.Count == 0)
        {
            return TradeRecorderDownloadResult.None();
        }

        // A random name avoids clashes with other runs; the finally block removes it even when the
        // download or a copy throws.
        var tempFile = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.tmp");
        try
        {
            var uri = ResolveDownloadUri(offer.InstallerUrl);
            await DownloadFileAsync(uri, tempFile, cancellationToken).ConfigureAwait(false);

            foreach (var destination in destinations)
            {
                var parent = Path.GetDirectoryName(destination);
                if (!string.IsNullOrWhiteSpace(parent))
                {
                    Directory.CreateDirectory(parent);
                }

                // Overwrites any existing file of the same name at each destination.
                File.Copy(tempFile, destination, overwrite: true);
            }

            var list = string.Join(Environment.NewLine, destinations.Select(x => "- " + x));
            return TradeRecorderDownloadResult.FromDownload(
                "Trade Recorder installer downloaded to:" + Environment.NewLine + Environment.NewLine + list);
        }
        catch (Exception ex)
        {
            return TradeRecorderDownloadResult.Fail("Trade Recorder installer download failed: " + ex.Message);
        }
        finally
        {
            TryDelete(tempFile);
        }
    }

    // ---------------------------------------------------------------------------
    // Self-update
    // ---------------------------------------------------------------------------

    private async Task<UpdaterRunResult> TriggerSelfUpdateAndRelaunchAsync(
        UpdatePackageManifest updaterPackage,
        CancellationToken cancellationToken)
    {
        // A fresh GUID folder under the temp path, so leftovers from an earlier run cannot mix
        // into this stage.
        var stageRoot = Path.Combine(Path.GetTempPath(), "BelsaLiaUpdater", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stageRoot);

        // Every updater file is staged, not just the changed ones, because the script below copies
        // the whole stage folder over the install root.
        var stageResult = await ApplyPackageFilesAsync(
            updaterPackage,
            [.. updaterPackage.Files],
            cancellationToken,
            stageRootOverride: stageRoot).ConfigureAwait(false);

        if (!stageResult.Success)
        {
            return stageResult;
        }

        // This checks the currently installed updater path; the staged files replace it only after
        // this process exits.
        var updaterExePath = Path.Combine(_normalizedInstallRoot, "Updater", "BelsaLia.Updater.exe");
        if (!File.Exists(updaterExePath))
        {
            return UpdaterRunResult.Fail("Updated updater executable not found at '" + updaterExePath + "'.");
        }

        // The script polls for this process id, so the xcopy starts only after the running updater
        // has released its files.
        var currentPid = Process.GetCurrentProcess().Id;
        var scriptPath = Path.Combine(Path.GetTempPath(), $"trp-updater-self-{Guid.NewGuid():N}.cmd");
        var relaunchArgs = BuildRelaunchArgs(selfUpdated: true);

        var script = BuildSelfUpdateScript(
            currentUpdaterPid: currentPid,
            stageRoot: stageRoot,
            installRoot: _normalizedInstallRoot,
            updaterExePath: updaterExePath,
            relaunchArgs: relaunchArgs);

        // Written as ASCII because cmd.exe reads batch files in the console code page; the paths
        // and arguments are inserted into the script text as they stand.
        File.WriteAllText(scriptPath, script, Encoding.ASCII);

        var startInfo = new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = "/c \"" + scriptPath + "\"",
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };

        // The script is started hidden and not awaited; RunAsync returns right after, so this
        // process exits and the script's wait loop can finish.
        Process.Start(startInfo);
        return UpdaterRunResult.Ok(string.Empty);
    }

    /// <summary>
    /// The script loops until no task with the updater's PID remains, checking once per second. It
    /// then copies the stage folder recursively over the install root and starts the new updater
    /// with the self-updated flag. Finally it removes the stage folder and deletes itself through
    /// %~f0.
    /// </summary>
    private static string BuildSelfUpdateScript(
        int currentUpdaterPid,
        string stageRoot,
        string installRoot,
        string updaterExePath,
        string relaunchArgs)
    {
        // tasklist output is piped through find, so errorlevel 0 means the PID is still listed;
        // "if not errorlevel 1" therefore keeps waiting.
        return string.Join(Environment.NewLine, new[]
        {
            "@echo off",
            "setlocal",
            $"set \"UPD_PID={currentUpdaterPid}\"",
            ":waitloop",
            "tasklist /FI \"PID eq %UPD_PID%\" 2>NUL | find \"%UPD_PID%\" >NUL",
            "if not errorlevel 1 (",
            "  timeout /t 1 /nobreak >NUL",
            "  goto waitloop",
            ")",
            $"xcopy /E /Y /I {Quote(stageRoot + "\\*")} {Quote(installRoot + "\\")} >NUL",
            // A batch file expands %...% even inside quotes, so each % of the command is doubled.
            ("start \"\" " + Quote(updaterExePath) + " " + relaunchArgs).Replace("%", "%%"),
            "rmdir /S /Q " + Quote(stageRoot),
            "del \"%~f0\"",
            "endlocal"
        });
    }

    // ---------------------------------------------------------------------------
    // Confirmation dialog
    // ---------------------------------------------------------------------------

    private string BuildConfirmationMessage(List<PackageUpdatePlan> plans)
    {
        // Each package gets a line with its local and remote version; the files are listed only
        // for non-updater packages, sorted by path.
        var lines = new List<string>
        {
            "The following files need to be updated:",
            string.Empty
        };

        foreach (var plan in plans)
        {
            var isUpdater = string.Equals(plan.Package.AppId, UpdaterAppId, StringComparison.OrdinalIgnoreCase);
            var label = isUpdater ? "Updater" : plan.Package.AppId;

            lines.Add($"- {label} ({plan.LocalVersion} -> {plan.RemoteVersion})");

            if (!isUpdater)
            {
                foreach (var file in plan.FilesToUpdate.OrderBy(x => x.Path))
                {
                    lines.Add("    " + file.Path);
                }
            }
        }

        lines.Add(string.Empty);
        lines.Add("Click Yes to continue.");
        return string.Join(Environment.NewLine, lines);
    }

    // ---------------------------------------------------------------------------
    // Trade Recorder download dialog
    // ---------------------------------------------------------------------------

    private static TradeRecorderDownloadChoice ShowTradeRecorderDownloadChoice(TradeRecorderOffer offer)
    {
        // The dialog has three check boxes. Continue stays disabled until one is ticked, Cancel
        // and No both mean no download, and the two download boxes may both be ticked.
        using var form = new WinForms.Form
        {
            Text = "BelsaLia Updater",
            StartPosition = WinForms.FormStartPosition.CenterParent,
            FormBorderStyle = WinForms.FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = true,
            ClientSize = new System.Drawing.Size(520, 230)
        };
        UpdaterDialogs.ApplyWindowIcon(form);

        var label = new WinForms.Label
        {
            AutoSize = false,
            Left = 16,
            Top = 16,
            Width = 488,
            Height = 88,
            Text = offer.DisplayName + " is installed and a newer version is available." + Environment.NewLine + Environment.NewLine +
                   "Installed: " + offer.LocalVersion + Environment.NewLine +
                   "Available: " + offer.RemoteVersion + Environment.NewLine + Environment.NewLine +
                   "Trade Recorder will not be changed automatically. Choose where to download the installer:"
        };

        var desktopCheckbox = new WinForms.CheckBox
        {
            Left = 20,
            Top = 112,
            Width = 220,
            Text = "Yes, download to Desktop"
        };

        var downloadsCheckbox = new WinForms.CheckBox
        {
            Left = 20,
            Top = 140,
            Width = 240,
            Text = "Yes, download to Downloads"
        };

        var noCheckbox = new WinForms.CheckBox
        {
            Left = 20,
            Top = 168,
            Width = 180,
            Text = "No, not now"
        };

        var continueButton = new WinForms.Button
        {
            Text = "Continue",
            Width = 96,
            Height = 30,
            Left = 304,
            Top = 186,
            DialogResult = WinForms.DialogResult.OK,
            Enabled = false
        };

        var cancelButton = new WinForms.Button
        {
            Text = "Cancel",
            Width = 96,
            Height = 30,
            Left = 408,
            Top = 186,
            DialogResult = WinForms.DialogResult.Cancel
        };

        // Setting Checked in code raises CheckedChanged again; this flag makes those nested calls
        // return at once, so one click is handled exactly once.
        var syncing = false;
        void SyncCheckboxes(WinForms.CheckBox changed)
        {
            if (syncing)
            {
                return;
            }

            try
            {
                syncing = true;
                // Only ticking No clears the download choices; ticking one of them clears No.
                if (changed == noCheckbox && noCheckbox.Checked)
                {
                    desktopCheckbox.Checked = false;
                    downloadsCheckbox.Checked = false;
                }

                if (desktopCheckbox.Checked || downloadsCheckbox.Checked)
                {
                    noCheckbox.Checked = false;
                }

                // Continue enables as soon as any box is ticked, including No. Example: tick
                // Desktop, then tick No, and Desktop is cleared while Continue stays enabled;
                // untick No and Continue is disabled again.
                continueButton.Enabled = desktopCheckbox.Checked || downloadsCheckbox.Checked || noCheckbox.Checked;
            }
            finally
            {
                syncing = false;
            }
        }

        desktopCheckbox.CheckedChanged += (_, _) => SyncCheckboxes(desktopCheckbox);
        downloadsCheckbox.CheckedChanged += (_, _) => SyncCheckboxes(downloadsCheckbox);
        noCheckbox.CheckedChanged += (_, _) => SyncCheckboxes(noCheckbox);

        form.Controls.Add(label);
        form.Controls.Add(desktopCheckbox);
        form.Controls.Add(downloadsCheckbox);
        form.Controls.Add(noCheckbox);
        form.Controls.Add(continueButton);
        form.Controls.Add(cancelButton);
        form.AcceptButton = continueButton;
        form.CancelButton = cancelButton;

        // Called without an owner, so CenterParent has no parent form to center on; the result
        // still comes from the buttons' DialogResult values.
        var result = form.ShowDialog();
        // Closing the window, pressing Cancel or continuing with No ticked all give the None
        // choice.
        if (result != WinForms.DialogResult.OK || noCheckbox.Checked)
        {
            return TradeRecorderDownloadChoice.None();
        }

        return new TradeRecorderDownloadChoice
        {
            DownloadToDesktop = desktopCheckbox.Checked,
            DownloadToDownloads = downloadsCheckbox.Checked
        };
    }

    // ---------------------------------------------------------------------------
    // Elevation
    // ---------------------------------------------------------------------------

    private static bool IsRunningAsAdministrator()
    {
        // With UAC, an administrator running a non-elevated token is not in this role, so the
        // first launch normally goes through the runas relaunch.
        using var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }

    // ---------------------------------------------------------------------------
    // File operations
    // ---------------------------------------------------------------------------

    private async Task<UpdaterRunResult> ApplyPackageFilesAsync(
        UpdatePackageManifest package,
        List<UpdateFileManifest> files,
        CancellationToken cancellationToken,
        string? stageRootOverride = null)
    {
        // Either writes straight into the install root or, for self-update, into the stage folder
        // given by the caller.
        var targetRoot = string.IsNullOrWhiteSpace(stageRootOverride) ? _normalizedInstallRoot : Path.GetFullPath(stageRootOverride);
        Directory.CreateDirectory(targetRoot);

        var failures = new List<string>();

        // A failing file is recorded and the loop moves on, so one bad file does not stop the
        // others. Cancellation checked at the top of the loop is thrown out of the method, while a
        // cancellation raised inside the try below is recorded as a failure.
        foreach (var file in files)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Entries without a path, URL or hash are refused before any download, because the
            // hash is what proves the downloaded file.
            if (string.IsNullOrWhiteSpace(file.Path) || string.IsNullOrWhiteSpace(file.Url) || string.IsNullOrWhiteSpace(file.Sha256))
            {
                failures.Add("Invalid file entry in package '" + package.AppId + "'.");
                continue;
            }

            // Returns null for paths that resolve outside the target root, such as ones containing
            // "..", and such entries are reported instead of written.
            var destination = ResolvePathInsideRoot(targetRoot, file.Path);
            if (destination == null)
            {
                failures.Add("Rejected unsafe update path '" + file.Path + "'.");
                continue;
            }

            var downloadUri = ResolveDownloadUri(file.Url);
            var tempFile = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.tmp");

            try
            {
                await DownloadFileAsync(downloadUri, tempFile, cancellationToken).ConfigureAwait(false);

                // The hash is checked on the temp copy, before the destination is touched, so a
                // mismatched download never replaces an installed file.
                var hash = await ComputeSha256HexAsync(tempFile, cancellationToken).ConfigureAwait(false);
                if (!string.Equals(hash, file.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    failures.Add("Hash mismatch for '" + file.Path + "'.");
                    continue;
                }

                var parent = Path.GetDirectoryName(destination);
                if (!string.IsNullOrWhiteSpace(parent))
                {
                    Directory.CreateDirectory(parent);
                }

                // Retries cover files still briefly locked by apps that were just closed.
                var copied = await TryCopyWithRetryAsync(tempFile, destination, cancellationToken).ConfigureAwait(false);
                if (!copied)
                {
                    failures.Add("Could not replace '" + file.Path + "'. File may be in use.");
                    continue;
                }
            }
            catch (Exception ex)
            {
                failures.Add("Failed to update '" + file.Path + "': " + ex.Message);
            }
            finally
            {
                TryDelete(tempFile);
            }
        }

        if (failures.Count > 0)
        {
            return UpdaterRunResult.Fail(string.Join(Environment.NewLine, failures));
        }

        return UpdaterRunResult.Ok(string.Empty);
    }

    /// <summary>
    /// Tries six copies with waits of 400, 800, 1600, 3000 and 3000 ms between them, about 8.8
    /// seconds in all. An IOException on the last attempt, and any other exception at once,
    /// propagates to the caller.
    /// </summary>
    private static async Task<bool> TryCopyWithRetryAsync(string sourcePath, string destinationPath, CancellationToken cancellationToken)
    {
        const int maxAttempts = 6;
        var delayMs = 400;

        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                File.Copy(sourcePath, destinationPath, overwrite: true);
                return true;
            }
            catch (IOException) when (attempt < maxAttempts)
            {
                await Task.Delay(delayMs, cancellationToken).ConfigureAwait(false);
                // Doubles the delay and caps it at 3000 ms, so 400 becomes 800 and then 1600,
                // while 1600 doubles to 3200 and is clipped to 3000.
                delayMs = Math.Min(delayMs * 2, 3000);
            }
        }

        return false;
    }

    /// <summary>
    /// ResponseHeadersRead streams the body to disk instead of buffering it in memory;
    /// EnsureSuccessStatusCode turns a non-2xx reply into an exception for the caller's catch.
    /// </summary>
    private async Task DownloadFileAsync(Uri uri, string destinationPath, CancellationToken cancellationToken)
    {
        using var response = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        using var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        // FileMode.Create truncates any earlier content, and FileShare.None keeps other readers
        // out until the copy ends.
        using var destination = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None);
        await source.CopyToAsync(destination, 81920, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Removes fixed files from earlier app names; missing files and delete failures are ignored,
    /// so running this after every successful update is harmless.
    /// </summary>
    private void CleanupLegacyFiles()
    {
        TryDelete(Path.Combine(_normalizedInstallRoot, "Cutter", "TradeVideoCutter.WpfApp.exe"));
        TryDelete(Path.Combine(_normalizedInstallRoot, "Player", "TradeMetricsPlayer.exe"));
        TryDelete(Path.Combine(_normalizedInstallRoot, "Player", "TradeMetricsPlayer.dll"));
        TryDelete(Path.Combine(_normalizedInstallRoot, "Player", "TradeMetricsPlayer.deps.json"));
        TryDelete(Path.Combine(_normalizedInstallRoot, "Player", "TradeMetricsPlayer.runtimeconfig.json"));
    }

    /// <summary>
    /// Apps with no recorded path, or whose executable no longer exists, are skipped; start
    /// failures are ignored.
    /// </summary>
    private static void RestartApps(List<RunningSuiteApp> runningApps)
    {
        foreach (var app in runningApps)
        {
            var targetPath = app.ExecutablePath;
            // The old player executable was removed by CleanupLegacyFiles, so when
            // TradeReviewPlayer.exe sits in the same folder the user gets that instead.
            if (string.Equals(Path.GetFileName(targetPath), "TradeMetricsPlayer.exe", StringComparison.OrdinalIgnoreCase))
            {
                var folder = Path.GetDirectoryName(targetPath);
                if (!string.IsNullOrWhiteSpace(folder))
                {
                    var replacement = Path.Combine(folder, "TradeReviewPlayer.exe");
                    if (File.Exists(replacement))
                    {
                        targetPath = replacement;
                    }
                }
            }

            if (string.IsNullOrWhiteSpace(targetPath) || !File.Exists(targetPath))
            {
                continue;
            }

            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = targetPath,
                    WorkingDirectory = Path.GetDirectoryName(targetPath) ?? AppContext.BaseDirectory,
                    UseShellExecute = true
                });
            }
            catch
            {
                // best effort
            }
        }
    }

    /// <summary>
    /// The arguments must match what the updater's own command line expects, since both the
    /// elevation relaunch and the post-self-update launch reuse them. Example: with selfUpdated
    /// true, the string ends with --self-updated 1.
    /// </summary>
    private string BuildRelaunchArgs(bool selfUpdated)
    {
        var args = new List<string>
        {
            "--manifest-url", Quote(_options.ManifestUrl),
            "--install-root", Quote(_normalizedInstallRoot),
            "--target-app-id", Quote(_options.TargetAppId),
            "--channel", Quote(_options.Channel)
        };

        if (selfUpdated)
        {
            args.Add("--self-updated");
            args.Add("1");
        }

        return string.Join(" ", args);
    }

    /// <summary>
    /// Absolute URLs are used as given; anything else is treated as relative to the manifest URI,
    /// so "files/a.dll" resolves next to the manifest file.
    /// </summary>
    private Uri ResolveDownloadUri(string rawUrl)
    {
        if (!Uri.TryCreate(rawUrl, UriKind.Absolute, out var absolute))
        {
            return new Uri(_manifestUri, rawUrl);
        }

        return absolute;
    }

    /// <summary>
    /// Converts forward slashes, strips leading separators so a rooted entry cannot replace the
    /// root, then resolves ".." segments with GetFullPath. For example "/bin/x.dll" becomes
    /// root\bin\x.dll, while "..\x.dll" resolves above the root and yields null.
    /// </summary>
    private static string? ResolvePathInsideRoot(string root, string relativePath)
    {
        var normalizedRelative = relativePath.Replace('/', Path.DirectorySeparatorChar)
            .TrimStart(Path.DirectorySeparatorChar);

        // The trailing separator keeps a sibling folder from passing the prefix test: with root
        // C:\App, a candidate C:\AppData\x fails against the prefix C:\App\.
        var rootPrefix = EnsureTrailingSeparator(Path.GetFullPath(root));
        var candidate = Path.GetFullPath(Path.Combine(rootPrefix, normalizedRelative));
        if (!candidate.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return candidate;
    }

    /// <summary>
    /// LocalVersion and RemoteVersion are kept only for the confirmation text; FilesToUpdate may be
    /// empty when only the version differs.
    /// </summary>
    private sealed class PackageUpdatePlan
    {
        public required UpdatePackageManifest Package { get; init; }
        public string LocalVersion { get; init; } = "0.0.0.0";
        public string RemoteVersion { get; init; } = "0.0.0.0";
        public required List<UpdateFileManifest> FilesToUpdate { get; init; }
    }

    /// <summary>
    /// DisplayName is the process name, as shown in the close prompt; ExecutablePath is empty when
    /// the process could not be inspected.
    /// </summary>
    private sealed class RunningSuiteApp
    {
        public int ProcessId { get; init; }
        public string ProcessName { get; init; } = string.Empty;
        public string ExecutablePath { get; init; } = string.Empty;
        public string DisplayName { get; init; } = string.Empty;
    }

    /// <summary>
    /// Carries what the offer dialog shows plus the raw installer URL; InstallerFileName has
    /// already passed the file-name checks.
    /// </summary>
    private sealed class TradeRecorderOffer
    {
        public string DisplayName { get; init; } = string.Empty;
        public string DetectExecutablePath { get; init; } = string.Empty;
        public string LocalVersion { get; init; } = "0.0.0.0";
        public string RemoteVersion { get; init; } = "0.0.0.0";
        public string InstallerUrl { get; init; } = string.Empty;
        public string InstallerFileName { get; init; } = "TradeRecorder-installer.exe";
    }

    /// <summary>
    /// Both flags false means no download, which is also what None returns.
    /// </summary>
    private sealed class TradeRecorderDownloadChoice
    {
        public bool DownloadToDesktop { get; init; }
        public bool DownloadToDownloads { get; init; }

        public static TradeRecorderDownloadChoice None() => new();
    }

    /// <summary>
    /// Success false only when a chosen download failed; Downloaded tells RunAsync whether there is
    /// a path list worth showing.
    /// </summary>
    private sealed class TradeRecorderDownloadResult
    {
        public bool Success { get; init; }
        public bool Downloaded { get; init; }
        public string Message { get; init; } = string.Empty;

        public static TradeRecorderDownloadResult None() => new() { Success = true, Downloaded = false };

        public static TradeRecorderDownloadResult FromDownload(string message) =>
            new() { Success = true, Downloaded = true, Message = message };

        public static TradeRecorderDownloadResult Fail(string message) =>
            new() { Success = false, Downloaded = false, Message = message };
    }

    /// <summary>
    /// The hash runs on a worker thread over the open stream; the token only affects whether that
    /// task starts, not a hash already running.
    /// </summary>
    private static async Task<string> ComputeSha256HexAsync(string filePath, CancellationToken cancellationToken)
    {
        using var stream = File.OpenRead(filePath);
        using var sha = SHA256.Create();
        var hash = await Task.Run(() => sha.ComputeHash(stream), cancellationToken).ConfigureAwait(false);
        // Gives 64 lowercase hex characters for a SHA-256 digest; BitConverter's dashes are
        // removed.
        return BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
    }

    /// <summary>
    /// Either separator counts as trailing, so a root like "C:\" is not given a second one.
    /// </summary>
    private static string EnsureTrailingSeparator(string path)
    {
        if (path.EndsWith(Path.DirectorySeparatorChar.ToString()) || path.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
        {
            return path;
        }

        return path + Path.DirectorySeparatorChar;
    }

    /// <summary>
    /// Used for temp files and legacy files alike; a missing file or a failed delete is silently
    /// ignored.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // best effort
        }
    }

    /// <summary>
    /// Wraps the value in double quotes and doubles any embedded quote; null becomes "", so a
    /// missing target id or channel still occupies its argument slot.
    /// </summary>
    private static string Quote(string value)
    {
        return "\"" + (value ?? string.Empty).Replace("\"", "\"\"") + "\"";
    }
}
