/*
 * Fetches the update manifest over HTTP and hands it back with its null lists already cleaned up,
 * so callers can walk Packages and each package's Files without null checks.
 */
using System.Net.Http;
using System.Text.Json;

namespace BelsaLia.Updates;

/// <summary>
/// Downloads and reads the update manifest. Network, HTTP and JSON failures give null rather than an
/// exception; only a cancellation asked for by the caller is thrown.
/// </summary>
public sealed class UpdateManifestClient
{
    private readonly HttpClient _http;

    public UpdateManifestClient(string userAgent, TimeSpan timeout)
    {
        _http = new HttpClient { Timeout = timeout };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
    }

    public async Task<UpdateManifest?> FetchAsync(string manifestUrl, CancellationToken ct = default)
    {
        try
        {
            using var response = await _http.GetAsync(manifestUrl, ct).ConfigureAwait(false);
            // A non-success status is handled like an unreachable feed.
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            using var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            var manifest = await JsonSerializer.DeserializeAsync<UpdateManifest>(stream, cancellationToken: ct).ConfigureAwait(false);
            if (manifest == null)
            {
                return null;
            }

            // Channel becomes empty instead of null, null package entries are dropped, and each
            // package's Files list is rebuilt without null entries.
            manifest.Channel ??= string.Empty;
            manifest.Packages = manifest.Packages?.Where(p => p != null).ToList() ?? new List<UpdatePackageManifest>();
            foreach (var package in manifest.Packages)
            {
                package.Files = package.Files?.Where(f => f != null).ToList() ?? new List<UpdateFileManifest>();
            }

            return manifest;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation of the caller's own token propagates; an HttpClient timeout also
            // raises OperationCanceledException, but with the token not cancelled it reaches the
            // catch-all and gives null.
            throw;
        }
        catch
        {
            return null;
        }
    }
}
