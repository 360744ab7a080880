/*
 * Carries the settings an update run starts from and the success-or-failure outcome it reports,
 * with init-only properties so values stay fixed once built.
 */
using System.Windows.Forms;
using BelsaLia.Updates;

namespace BelsaLia.Updater;

internal sealed class UpdaterOptions
{
    public string ManifestUrl { get; init; } = string.Empty;

    public string InstallRoot { get; init; } = string.Empty;

    public string TargetAppId { get; init; } = "all";

    public string Channel { get; init; } = "stable";

    public bool SelfUpdatedRelaunch { get; init; }
}

internal sealed class UpdaterRunResult
{
    public bool Success { get; init; }

    public string Message { get; init; } = string.Empty;

    /// <summary>
    /// Ok lets the message be omitted and falls back to an empty string, while Fail always requires
    /// one.
    /// </summary>
    public static UpdaterRunResult Ok(string message = "") => new()
    {
        Success = true,
        Message = message
    };

    public static UpdaterRunResult Fail(string message) => new()
    {
        Success = false,
        Message = message
    };
}
