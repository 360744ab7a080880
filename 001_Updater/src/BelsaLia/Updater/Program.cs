/*
 * Runs the updater as a process: it parses the command line, passes the resulting options to the
 * update engine, and turns the outcome into an exit code, showing an error dialog on every failure
 * path. Exit code 2 means the arguments were rejected, 1 means the run reported failure or threw,
 * and 0 means it finished or was cancelled. It also declares the JSON mapping for an installer
 * manifest entry and the parse result returned by the argument parser.
 */
using System.Text.Json.Serialization;
using BelsaLia.Updates;

namespace BelsaLia.Updater;

internal static class Program
{
    [STAThread]
    private static async Task<int> Main(string[] args)
    {
        ApplicationConfiguration.Initialize();

        var parsed = UpdaterArguments.Parse(args);
        // Options is checked as well, so the engine is never built from a null value.
        if (!parsed.Success || parsed.Options == null)
        {
            UpdaterDialogs.ShowMessage(parsed.ErrorMessage, "BelsaLia Updater", MessageBoxIcon.Error);
            return 2;
        }

        try
        {
            var engine = new UpdaterEngine(parsed.Options);
            var result = await engine.RunAsync(CancellationToken.None).ConfigureAwait(true);
            if (!result.Success)
            {
                UpdaterDialogs.ShowMessage(result.Message, "BelsaLia Updater", MessageBoxIcon.Error);
                return 1;
            }

            return 0;
        }
        catch (OperationCanceledException)
        {
            // Cancellation counts as a normal exit, so no dialog is shown and the code is 0.
            return 0;
        }
        catch (Exception ex)
        {
            UpdaterDialogs.ShowMessage($"Updater failed: {ex.Message}", "BelsaLia Updater", MessageBoxIcon.Error);
            return 1;
        }
    }
}

internal sealed class TradeRecorderInstallerManifest
{
    [JsonPropertyName("appId")]
    public string AppId { get; set; } = string.Empty;

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = string.Empty;

    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    [JsonPropertyName("detectExecutablePath")]
    public string DetectExecutablePath { get; set; } = string.Empty;

    [JsonPropertyName("installerUrl")]
    public string InstallerUrl { get; set; } = string.Empty;

    [JsonPropertyName("installerFileName")]
    public string InstallerFileName { get; set; } = string.Empty;
}

internal sealed class UpdaterArgumentParseResult
{
    public bool Success { get; init; }
    public UpdaterOptions? Options { get; init; }
    public string ErrorMessage { get; init; } = string.Empty;
}
