/*
 * Tests for the updater and the app-side update code. UpdaterCommandLineTests parse argument
 * arrays and run the updater's entry point; UpdaterRunTests and AppSideUpdateTests share the
 * server fixture, write feeds into it, and drive UpdaterEngine or UpdateCheckService against them
 * while DialogAnswerer answers the dialogs a run opens. Each run installs into its own temp
 * folder, so tests sharing the server do not see each other's installed files.
 */
using System.Text;
using System.Windows.Forms;
using BelsaLia.Tests;
using BelsaLia.Updater;
using BelsaLia.Updates;
using Xunit;

namespace BelsaLia.Updater.Tests;

public sealed class UpdaterCommandLineTests
{
    [Fact]
    public void A_full_command_line_becomes_the_options()
    {
        // Every flag, including --caller-pid and the bare --self-updated switch, is accepted; the
        // pid itself is not checked on the parsed options.
        var parsed = UpdaterArguments.Parse(new[]
        {
            "--manifest-url", "https://updates.example/updates/stable/manifest.json", "--install-root", "/opt/BelsaLia",
            "--target-app-id", "trade-video-cutter", "--channel", "beta", "--caller-pid", "42", "--self-updated"
        });

        Assert.True(parsed.Success);
        Assert.Equal("https://updates.example/updates/stable/manifest.json", parsed.Options!.ManifestUrl);
        Assert.Equal("/opt/BelsaLia", parsed.Options.InstallRoot);
        Assert.Equal("trade-video-cutter", parsed.Options.TargetAppId);
        Assert.Equal("beta", parsed.Options.Channel);
        Assert.True(parsed.Options.SelfUpdatedRelaunch);
    }

    [Fact]
    public void A_relative_manifest_url_exits_with_2_after_the_error_dialog()
    {
        // Every dialog is closed with OK so the entry point's error dialog cannot block the test.
        using var dialogs = new DialogAnswerer((form, _) => form.DialogResult = DialogResult.OK);

        // Calls the updater assembly's entry point through reflection with a relative URL; the
        // returned object is the exit code.
        var exitCode = typeof(UpdaterArguments).Assembly.EntryPoint!.Invoke(null, new object[] { new[] { "--manifest-url", "updates/manifest.json" } });

        Assert.Equal(2, exitCode);
        Assert.Contains(dialogs.Seen, text => text.Contains("Missing or invalid --manifest-url."));
    }

    [Fact]
    public void A_missing_install_root_falls_back_to_the_updater_location()
    {
        // An empty --channel counts as missing and, like the absent --target-app-id and
        // --install-root, falls back to a default.
        var parsed = UpdaterArguments.Parse(new[] { "--manifest-url", "https://updates.example/m.json", "--channel", "" });

        var exeFolder = Path.GetDirectoryName(Application.ExecutablePath)!;
        // The expected root is the parent folder when the running exe sits in a folder named
        // Updater, otherwise the exe's own folder.
        var expected = string.Equals(Path.GetFileName(exeFolder), "Updater", StringComparison.OrdinalIgnoreCase)
            ? Directory.GetParent(exeFolder)!.FullName
            : exeFolder;
        Assert.Equal(expected, parsed.Options!.InstallRoot);
        Assert.Equal("stable", parsed.Options.Channel);
        Assert.Equal("all", parsed.Options.TargetAppId);
    }
}

[Collection("stand-in server")]
public sealed class UpdaterRunTests
{
    private static readonly byte[] ReleaseNotes = Encoding.UTF8.GetBytes("Trade Video Cutter 1.0\n");
    /// <summary>
    /// The bytes of the assembly holding VersionUtil serve as the executable to install, giving a
    /// real binary for a byte-for-byte comparison.
    /// </summary>
    private static readonly byte[] LaunchExe = File.ReadAllBytes(typeof(VersionUtil).Assembly.Location);
    private readonly StandInServer server;

    public UpdaterRunTests(StandInServer server)
    {
        this.server = server;
        // Sets the process-wide variable to the server's trade-recorder-update.json for every test
        // in the class; only the recorder-offer test writes that file, and it deletes it again.
        Environment.SetEnvironmentVariable("BELSALIA_TRADE_RECORDER_METADATA_URL", server.BaseUrl + "trade-recorder-update.json");
    }

    /// <summary>Writes feed/&lt;name&gt;/manifest.json with one cutter package of two files; returns its URL.</summary>
    private string WriteFeed(string name, string? releaseNotesShaOverride = null)
    {
        // Each manifest hash is the one WriteFeedFile returns for the served bytes, unless an
        // override replaces the release notes' hash.
        var exeSha = server.WriteFeedFile($"{name}/files/TradeVideoCutter.exe", LaunchExe);
        var notesSha = releaseNotesShaOverride ?? server.WriteFeedFile($"{name}/files/ReleaseNotes.txt", ReleaseNotes);
        server.WriteFeedFile($"{name}/files/ReleaseNotes.txt", ReleaseNotes);
        // One stable-channel package at version 1.0.0 that installs the exe and the release notes
        // under Cutter/, fetched from URLs under the feed's files folder.
        var manifest = $@"{{""channel"":""stable"",""packages"":[{{""appId"":""trade-video-cutter"",""version"":""1.0.0"",
            ""launchRelativePath"":""Cutter/TradeVideoCutter.exe"",""files"":[
            {{""path"":""Cutter/TradeVideoCutter.exe"",""url"":""files/TradeVideoCutter.exe"",""sha256"":""{exeSha}"",""size"":{LaunchExe.Length}}},
            {{""path"":""Cutter/Docs/ReleaseNotes.txt"",""url"":""files/ReleaseNotes.txt"",""sha256"":""{notesSha}"",""size"":{ReleaseNotes.Length}}}]}}]}}";
        server.WriteFeedFile($"{name}/manifest.json", Encoding.UTF8.GetBytes(manifest));
        return server.BaseUrl + name + "/manifest.json";
    }

    /// <summary>
    /// Runs the engine for the cutter app with dialogs answered by the given callback, or by
    /// AnswerYesOrOk, and returns the text of every dialog seen.
    /// </summary>
    private static async Task<(UpdaterRunResult Result, IReadOnlyList<string> Dialogs)> RunAsync(string manifestUrl, string installRoot, Action<Form, string>? answer = null)
    {
        using var dialogs = new DialogAnswerer(answer ?? AnswerYesOrOk);
        var engine = new UpdaterEngine(new UpdaterOptions { ManifestUrl = manifestUrl, InstallRoot = installRoot, TargetAppId = "trade-video-cutter" });
        var result = await engine.RunAsync();
        return (result, dialogs.Seen);
    }

    /// <summary>
    /// Presses Yes on dialogs that have a Yes button and OK on all others.
    /// </summary>
    private static void AnswerYesOrOk(Form form, string text)
        => form.DialogResult = form.Controls.OfType<Button>().Any(b => b.Text == "Yes") ? DialogResult.Yes : DialogResult.OK;

    [Fact]
    public async Task Files_land_with_their_bytes_and_a_second_run_finds_the_latest_version()
    {
        var root = TestFolders.NewTemp("install");
        var url = WriteFeed("good");

        var first = await RunAsync(url, root);

        Assert.True(first.Result.Success, first.Result.Message);
        Assert.Equal(ReleaseNotes, File.ReadAllBytes(Path.Combine(root, "Cutter", "Docs", "ReleaseNotes.txt")));
        Assert.Equal(LaunchExe, File.ReadAllBytes(Path.Combine(root, "Cutter", "TradeVideoCutter.exe")));
        Assert.Contains(first.Dialogs, d => d.Contains("Cutter/Docs/ReleaseNotes.txt"));
        Assert.Contains(first.Dialogs, d => d.Contains("Update successful."));

        // A second run against the same root must find nothing left to install.
        var second = await RunAsync(url, root);

        Assert.True(second.Result.Success);
        Assert.Contains(second.Dialogs, d => d.Contains("You already have the latest version."));
    }

    [Fact]
    public async Task A_file_whose_bytes_do_not_match_its_hash_fails_the_run_and_is_not_installed()
    {
        var root = TestFolders.NewTemp("install");
        // Replaces the release notes' manifest hash with one that differs from the hash of their
        // served bytes, so verification of that file must fail.
        var url = WriteFeed("tampered", releaseNotesShaOverride: new string('0', 64));

        var run = await RunAsync(url, root);

        Assert.False(run.Result.Success);
        Assert.Contains("Hash mismatch for 'Cutter/Docs/ReleaseNotes.txt'.", run.Result.Message);
        // The file that failed verification must not be left in the install root.
        Assert.False(File.Exists(Path.Combine(root, "Cutter", "Docs", "ReleaseNotes.txt")));
    }

    [Fact]
    public async Task The_trade_recorder_offer_downloads_the_chosen_installer()
    {
        var root = TestFolders.NewTemp("install");
        var url = WriteFeed("recorder");
        // Installing the cutter first leaves the measured run no files to update, so its dialogs
        // come from the recorder offer.
        await RunAsync(url, root);
        // An existing file at the detect path makes the recorder count as installed.
        var detect = Path.Combine(TestFolders.NewTemp("recorder"), "TradeRecorder.exe");
        File.Copy(typeof(VersionUtil).Assembly.Location, detect);
        // A unique installer name keeps this download in the user's Downloads folder apart from
        // other runs.
        var installerName = $"TradeRecorderSetup-{Guid.NewGuid():N}.exe";
        server.WriteFeedFile("recorder/files/TradeRecorderSetup.exe", Encoding.UTF8.GetBytes("installer"));
        server.WriteFeedFile("trade-recorder-update.json", Encoding.UTF8.GetBytes(
            $@"{{""appId"":""trade-recorder"",""displayName"":""Trade Recorder"",""version"":""2.0.0"",""detectExecutablePath"":""{detect}"",
            ""installerUrl"":""files/TradeRecorderSetup.exe"",""installerFileName"":""{installerName}""}}"));
        var downloaded = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", installerName);
        try
        {
            var run = await RunAsync(url, root, (form, text) =>
            {
                // The offer dialog is accepted by ticking its download check box before closing it
                // with OK.
                if (text.Contains("Yes, download to Downloads"))
                {
                    form.Controls.OfType<CheckBox>().Single(c => c.Text == "Yes, download to Downloads").Checked = true;
                    form.DialogResult = DialogResult.OK;
                    return;
                }

                AnswerYesOrOk(form, text);
            });

            Assert.True(run.Result.Success, run.Result.Message);
            Assert.Contains(run.Dialogs, d => d.Contains("Trade Recorder is installed and a newer version is available."));
            Assert.DoesNotContain(run.Dialogs, d => d.Contains("The following files need to be updated:"));
            Assert.Equal("installer", File.ReadAllText(downloaded));
        }
        finally
        {
            // Removing the recorder metadata even when an assertion fails keeps later tests in the
            // collection from meeting the offer.
            File.Delete(Path.Combine(server.FeedRoot, "trade-recorder-update.json"));
            File.Delete(downloaded);
        }
    }
}

[Collection("stand-in server")]
public sealed class AppSideUpdateTests
{
    private readonly StandInServer server;

    public AppSideUpdateTests(StandInServer server) => this.server = server;

    private string Feed()
    {
        // The served version carries build metadata after the plus sign, which the check must
        // strip.
        var manifest = @"{""channel"":""stable"",""packages"":[{""appId"":""trade-video-cutter"",""version"":""1.4.0+9f1c2ab"",""files"":[]}]}";
        server.WriteFeedFile("appside/manifest.json", Encoding.UTF8.GetBytes(manifest));
        return server.BaseUrl + "appside/manifest.json";
    }

    [Fact]
    public async Task The_check_reports_an_update_only_for_a_lower_running_version()
    {
        // The app id differs from the feed's only in letter case, which the check accepts.
        var options = new UpdateBootstrapOptions { AppId = "Trade-Video-Cutter", CurrentVersion = "1.3.9.0", ManifestUrl = Feed() };

        var lower = await new UpdateCheckService(options).CheckForUpdateAsync();
        options.CurrentVersion = "1.4.0.0";
        var equal = await new UpdateCheckService(options).CheckForUpdateAsync();

        Assert.True(lower.UpdateAvailable);
        Assert.Equal("1.4.0.0", lower.LatestVersion);
        Assert.Null(lower.Error);
        Assert.False(equal.UpdateAvailable);
        Assert.Null(equal.Error);
    }

    [Fact]
    public async Task An_unreachable_feed_gives_no_update_and_an_error()
    {
        // No feed file exists at this path, so the check gets no manifest and must report an
        // error.
        var options = new UpdateBootstrapOptions { AppId = "trade-video-cutter", CurrentVersion = "1.0.0.0", ManifestUrl = server.BaseUrl + "missing/manifest.json" };

        var result = await new UpdateCheckService(options).CheckForUpdateAsync();

        Assert.False(result.UpdateAvailable);
        Assert.NotNull(result.Error);
    }

    [Fact]
    public void The_launcher_without_the_updater_exe_returns_false_with_a_message()
    {
        var root = TestFolders.NewTemp("no-updater");

        // The temp root exists but has no Updater folder, so the launcher fails before starting
        // anything.
        var launched = UpdaterLauncher.TryLaunch(new UpdateBootstrapOptions { InstallRoot = root }, out var error);

        Assert.False(launched);
        Assert.Contains(Path.Combine(root, "Updater", "BelsaLia.Updater.exe"), error);
    }

    /// <summary>
    /// Normalization gives four numeric parts: build metadata and pre-release suffixes are cut,
    /// missing parts become 0, and text without a leading number, or empty text, gives null.
    /// </summary>
    [Theory]
    [InlineData("1.2.3+abc123", "1.2.3.0")]
    [InlineData("2.0-beta.1", "2.0.0.0")]
    [InlineData("1.2.3.4", "1.2.3.4")]
    [InlineData("release", null)]
    [InlineData("", null)]
    public void Version_text_is_normalized_to_four_parts(string text, string? expected)
        => Assert.Equal(expected, VersionUtil.NormalizeVersionText(text));

    /// <summary>
    /// An unparsable remote version never counts as higher, while an unparsable local one loses to
    /// any valid remote version.
    /// </summary>
    [Theory]
    [InlineData("1.2.3", "1.2.3.0", false)]
    [InlineData("1.2.4", "1.2.3.9", true)]
    [InlineData("garbage", "0.0.0.0", false)]
    [InlineData("1.0.0", "garbage", true)]
    public void Only_a_higher_remote_version_counts(string remote, string local, bool expected)
        => Assert.Equal(expected, VersionUtil.IsRemoteVersionHigher(remote, local));
}
