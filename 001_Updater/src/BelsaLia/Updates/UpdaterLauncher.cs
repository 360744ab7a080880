/*
 * Builds the updater command line from bootstrap options and starts the updater executable in the
 * install root's Updater folder. Both overloads report problems through the out error string
 * instead of throwing: a blank install root, a missing exe, a null process or any exception from
 * Process.Start all give false with a message.
 */
using System.Diagnostics;

namespace BelsaLia.Updates;

/// <summary>
/// Starts &lt;InstallRoot&gt;\Updater\BelsaLia.Updater.exe with the updater's own flags. The updater
/// elevates itself; a true result means the calling app should exit.
/// </summary>
public static class UpdaterLauncher
{
    public static bool TryLaunch(UpdateBootstrapOptions options, out string error)
        => TryLaunch(options, 0, string.Empty, out error);

    /// <summary>
    /// <paramref name="callerProcessId"/> (when positive) and <paramref name="reason"/> (when not
    /// blank) travel as --caller-pid and --reason, flags the updater accepts and ignores.
    /// </summary>
    public static bool TryLaunch(UpdateBootstrapOptions options, int callerProcessId, string reason, out string error)
    {
        error = string.Empty;
        try
        {
            // The path is built before the blank check so the message can show where the exe was
            // looked for; a null root gives a path relative to the current folder.
            var exePath = Path.Combine(options.InstallRoot ?? string.Empty, "Updater", "BelsaLia.Updater.exe");
            if (string.IsNullOrWhiteSpace(options.InstallRoot) || !File.Exists(exePath))
            {
                error = "Updater not found at '" + exePath + "'.";
                return false;
            }

            // Blank app id and channel default to all and stable, so the updater always receives
            // all four flags, each value quoted.
            var args = new List<string>
            {
                "--manifest-url", Quote(options.ManifestUrl),
                "--install-root", Quote(options.InstallRoot!),
                "--target-app-id", Quote(string.IsNullOrWhiteSpace(options.AppId) ? "all" : options.AppId),
                "--channel", Quote(string.IsNullOrWhiteSpace(options.Channel) ? "stable" : options.Channel)
            };
            // Zero or negative ids, such as the 0 the short overload passes, leave the flag out.
            if (callerProcessId > 0)
            {
                args.Add("--caller-pid");
                args.Add(callerProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }

            if (!string.IsNullOrWhiteSpace(reason))
            {
                args.Add("--reason");
                args.Add(Quote(reason));
            }

            // With UseShellExecute false the exe is started directly, and its working directory is
            // the Updater folder.
            var process = Process.Start(new ProcessStartInfo
            {
                FileName = exePath,
                Arguments = string.Join(" ", args),
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(exePath) ?? options.InstallRoot
            });
            if (process == null)
            {
                error = "The updater did not start.";
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Wraps the value in double quotes and doubles any quote inside it, so a"b becomes "a""b";
    /// null becomes an empty quoted string.
    /// </summary>
    private static string Quote(string value) => "\"" + (value ?? string.Empty).Replace("\"", "\"\"") + "\"";
}
