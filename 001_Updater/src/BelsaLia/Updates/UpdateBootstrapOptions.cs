namespace BelsaLia.Updates;

/// <summary>
/// What an app knows about its own installation, for the update check and the updater's launch.
/// The manifest URL comes from the same environment variable and default as the updater's.
/// </summary>
public sealed class UpdateBootstrapOptions
{
    private const string DefaultManifestUrl = "https://updates.example/updates/stable/manifest.json";

    public string AppId { get; set; } = string.Empty;

    public string ProductDisplayName { get; set; } = string.Empty;

    /// <summary>The folder that holds Updater\BelsaLia.Updater.exe.</summary>
    public string InstallRoot { get; set; } = string.Empty;

    public string CurrentVersion { get; set; } = string.Empty;

    public string ManifestUrl { get; set; } = ResolveDefaultManifestUrl();

    public string Channel { get; set; } = "stable";

    private static string ResolveDefaultManifestUrl()
    {
        var value = Environment.GetEnvironmentVariable("BELSALIA_UPDATE_MANIFEST_URL")?.Trim();
        return string.IsNullOrWhiteSpace(value) ? DefaultManifestUrl : value!;
    }
}
