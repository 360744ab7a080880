/*
 * Decides whether the feed offers a newer build of the configured app than the running one.
 * CheckForUpdateAsync fetches the manifest through UpdateManifestClient, rejects a feed whose
 * channel differs from the requested one, takes the first package whose app id matches ignoring
 * case, and compares versions through VersionUtil. A manifest that cannot be loaded and a channel
 * mismatch both come back as an Error with UpdateAvailable false rather than as exceptions.
 */
namespace BelsaLia.Updates;

public sealed class UpdateCheckResult
{
    public bool UpdateAvailable { get; set; }

    public string LatestVersion { get; set; } = string.Empty;

    /// <summary>Why the check could not be made; null when it was.</summary>
    public Exception? Error { get; set; }
}

/// <summary>
/// Compares the feed's version of the options' app with the running version. Any failure is
/// reported in <see cref="UpdateCheckResult.Error"/> with no update.
/// </summary>
public sealed class UpdateCheckService
{
    private readonly UpdateBootstrapOptions _options;

    public UpdateCheckService(UpdateBootstrapOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
    }

    public async Task<UpdateCheckResult> CheckForUpdateAsync(CancellationToken cancellationToken = default)
    {
        // A new client with a ten-second timeout is made for each check; FetchAsync gives null for
        // network, HTTP or JSON failures, and that null becomes the error result below.
        var client = new UpdateManifestClient("BelsaLiaUpdateCheck/1.0", TimeSpan.FromSeconds(10));
        var manifest = await client.FetchAsync(_options.ManifestUrl, cancellationToken).ConfigureAwait(false);
        if (manifest == null)
        {
            return new UpdateCheckResult { Error = new InvalidOperationException("Update manifest could not be loaded.") };
        }

        // The channel test applies only when both sides name a channel, so a blank requested or
        // served channel accepts any feed.
        if (!string.IsNullOrWhiteSpace(_options.Channel) &&
            !string.IsNullOrWhiteSpace(manifest.Channel) &&
            !string.Equals(manifest.Channel, _options.Channel, StringComparison.OrdinalIgnoreCase))
        {
            return new UpdateCheckResult
            {
                Error = new InvalidOperationException($"Update channel mismatch. Requested '{_options.Channel}', server returned '{manifest.Channel}'.")
            };
        }

        var package = manifest.Packages.FirstOrDefault(p => string.Equals(p.AppId, _options.AppId, StringComparison.OrdinalIgnoreCase));
        // An app the feed does not list is not an error: the result has no update, an empty
        // LatestVersion and a null Error.
        if (package == null)
        {
            return new UpdateCheckResult();
        }

        return new UpdateCheckResult
        {
            UpdateAvailable = VersionUtil.IsRemoteVersionHigher(package.Version, _options.CurrentVersion),
            LatestVersion = VersionUtil.NormalizeVersionText(package.Version) ?? package.Version
        };
    }
}
