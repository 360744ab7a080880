using System.Text.Json.Serialization;

namespace BelsaLia.Updates;

/// <summary>
/// The suite's update feed: one channel and its packages. Keys are camelCase like the Trade Recorder
/// metadata; <see cref="UpdateManifestClient"/> leaves no list null.
/// </summary>
public sealed class UpdateManifest
{
    [JsonPropertyName("channel")]
    public string Channel { get; set; } = string.Empty;

    [JsonPropertyName("packages")]
    public List<UpdatePackageManifest> Packages { get; set; } = new();
}

public sealed class UpdatePackageManifest
{
    [JsonPropertyName("appId")]
    public string AppId { get; set; } = string.Empty;

    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    /// <summary>Install-root relative path of the file whose version is the package's installed version.</summary>
    [JsonPropertyName("launchRelativePath")]
    public string LaunchRelativePath { get; set; } = string.Empty;

    [JsonPropertyName("files")]
    public List<UpdateFileManifest> Files { get; set; } = new();
}

public sealed class UpdateFileManifest
{
    /// <summary>Install-root relative, with '/' separators.</summary>
    [JsonPropertyName("path")]
    public string Path { get; set; } = string.Empty;

    /// <summary>Absolute, or relative to the manifest URL.</summary>
    [JsonPropertyName("url")]
    public string Url { get; set; } = string.Empty;

    /// <summary>Lower-case hex SHA-256 of the file's bytes.</summary>
    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = string.Empty;

    [JsonPropertyName("size")]
    public long Size { get; set; }
}
