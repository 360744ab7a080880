/*
 * Turns the updater's command-line tokens into an UpdaterOptions value, filling each option that
 * is absent or blank from a fallback. Tokens are first collected into a case-insensitive key/value
 * map. Each option is then read from the map, validated where needed, and defaulted: the manifest
 * URL from an environment variable and then a built-in address, and the install root from the
 * executable's own location. A rejected option yields a failed result with a message instead of
 * options.
 */
using BelsaLia.Updates;

namespace BelsaLia.Updater;

internal static class UpdaterArguments
{
    private const string DefaultManifestUrl = "https://updates.example/updates/stable/manifest.json";

    public static UpdaterArgumentParseResult Parse(string[] args)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < args.Length; i++)
        {
            var key = args[i];
            if (!key.StartsWith("--", StringComparison.Ordinal))
            {
                continue;
            }

            // A key with no following value, or one followed by another key, is a flag with value
            // "1". A later repeat of the same key overwrites the earlier one. Example: --channel
            // beta --self-updated gives channel=beta and self-updated=1.
            var next = "1";
            if (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
            {
                next = args[i + 1];
                i++;
            }

            map[key] = next;
        }

        // An explicit --manifest-url is used even when it is empty or a bare flag. Its value (""
        // or "1") then fails the absolute-URI check below instead of falling back.
        var manifestUrl = map.TryGetValue("--manifest-url", out var mu)
            ? mu.Trim()
            : GetEnvOrDefault("BELSALIA_UPDATE_MANIFEST_URL", DefaultManifestUrl);
        if (!Uri.TryCreate(manifestUrl, UriKind.Absolute, out _))
        {
            return Fail("Missing or invalid --manifest-url.");
        }

        var installRoot = map.TryGetValue("--install-root", out var rootRaw) && !string.IsNullOrWhiteSpace(rootRaw)
            ? rootRaw.Trim()
            : ResolveDefaultInstallRoot();
        if (string.IsNullOrWhiteSpace(installRoot))
        {
            return Fail("Missing --install-root.");
        }

        var targetAppId = map.TryGetValue("--target-app-id", out var appRaw) && !string.IsNullOrWhiteSpace(appRaw)
            ? appRaw.Trim()
            : "all";
        var channel = map.TryGetValue("--channel", out var channelRaw) && !string.IsNullOrWhiteSpace(channelRaw)
            ? channelRaw.Trim()
            : "stable";
        // Only the exact value 1 enables this, which the bare flag form supplies; --self-updated 0
        // leaves it false.
        var selfUpdatedRelaunch = map.TryGetValue("--self-updated", out var selfUpdatedRaw) &&
                                  string.Equals(selfUpdatedRaw, "1", StringComparison.OrdinalIgnoreCase);

        return new UpdaterArgumentParseResult
        {
            Success = true,
            Options = new UpdaterOptions
            {
                ManifestUrl = manifestUrl,
                InstallRoot = installRoot,
                TargetAppId = targetAppId,
                Channel = channel,
                SelfUpdatedRelaunch = selfUpdatedRelaunch
            }
        };
    }

    private static UpdaterArgumentParseResult Fail(string error) => new()
    {
        Success = false,
        ErrorMessage = error
    };

    private static string ResolveDefaultInstallRoot()
    {
        try
        {
            var processPath = Application.ExecutablePath;
            if (!string.IsNullOrWhiteSpace(processPath))
            {
                var processDir = Path.GetDirectoryName(processPath);
                if (!string.IsNullOrWhiteSpace(processDir))
                {
                    // Expected launch path:
                    // <install-root>\Updater\BelsaLia.Updater.exe
                    // -> resolve to <install-root>.
                    if (string.Equals(new DirectoryInfo(processDir).Name, "Updater", StringComparison.OrdinalIgnoreCase))
                    {
                        var parent = Directory.GetParent(processDir)?.FullName;
                        if (!string.IsNullOrWhiteSpace(parent))
                        {
                            return parent;
                        }
                    }

                    return processDir;
                }
            }
        }
        catch
        {
            // Fall through to base directory.
        }

        // Reached when the executable path or its directory is blank, or when reading them throws.
        return AppContext.BaseDirectory;
    }

    private static string GetEnvOrDefault(string key, string fallback)
    {
        var value = Environment.GetEnvironmentVariable(key)?.Trim();
        return string.IsNullOrWhiteSpace(value) ? fallback : value;
    }
}
