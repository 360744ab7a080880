/*
 * Test support shared by the updater tests. StandInServer is an xUnit collection fixture: one
 * server process per collection, started in the constructor on a free loopback port and killed on
 * dispose; tests write feed files into FeedRoot and get their hashes back. TestFolders finds the
 * repository root and makes unique temp folders. DialogAnswerer polls the open WinForms forms from
 * a background thread and answers each new visible one on its own UI thread, recording its text.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Windows.Forms;
using Xunit;

namespace BelsaLia.Tests;

/// <summary>
/// Test classes marked with this collection name share one StandInServer instance and are not run
/// in parallel with each other.
/// </summary>
[CollectionDefinition("stand-in server")]
public sealed class StandInServerCollection : ICollectionFixture<StandInServer>
{
}

/// <summary>
/// Runs stubs/BelsaLiaServer for the tests of the "stand-in server" collection on a free loopback
/// port, serving a temporary feed folder that tests write into.
/// </summary>
public sealed class StandInServer : IDisposable
{
    private readonly Process _process;

    public string FeedRoot { get; } = TestFolders.NewTemp("feed");

    public string BaseUrl { get; }

    public StandInServer()
    {
        // Port 0 lets the OS choose a free port, which is read back and then released for the
        // server process to bind.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}/";

        var dll = Path.Combine(TestFolders.RepoRoot, "stubs", "BelsaLiaServer", "bin", "Debug", "net10.0", "BelsaLiaServer.dll");
        var process = _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" {port} \"{FeedRoot}\"")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        })!;
        // The constructor blocks until the server's first output line, which must start with
        // Listening; anything else, or end of output, fails the fixture.
        var line = process.StandardOutput.ReadLine();
        if (line == null || !line.StartsWith("Listening", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The stand-in server did not start: " + line);
        }

        // Keeps draining the redirected output so the server cannot stall on a full pipe.
        Task.Run(() => process.StandardOutput.ReadToEnd());
    }

    public void Dispose()
    {
        // Kill throws InvalidOperationException when the process has already exited; that case is
        // ignored.
        try { _process.Kill(); } catch (InvalidOperationException) { }
    }

    /// <summary>Writes a file under the feed root and returns its lower-case hex SHA-256.</summary>
    public string WriteFeedFile(string relativePath, byte[] bytes)
    {
        var path = Path.Combine(FeedRoot, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        using var sha = SHA256.Create();
        // BitConverter gives dash-separated upper-case hex pairs, so the dashes are removed and
        // the text lowered to give plain lower-case hex.
        return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", string.Empty).ToLowerInvariant();
    }
}

internal static class TestFolders
{
    public static string RepoRoot
    {
        get
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Walks up from the test output folder until one holds the solution file; passing the
            // file-system root throws.
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "BelsaLia.sln")))
            {
                dir = dir.Parent;
            }

            return dir?.FullName ?? throw new InvalidOperationException("BelsaLia.sln not found above the test folder.");
        }
    }

    public static string NewTemp(string name)
    {
        // A GUID suffix keeps folders of repeated or parallel runs apart; nothing here deletes
        // them.
        var path = Path.Combine(Path.GetTempPath(), "belsalia-tests", name + "-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}

/// <summary>
/// Answers the modal dialogs a job opens, as a user would: each newly shown form is handed, on its
/// own thread, to the callback together with its visible text.
/// </summary>
internal sealed class DialogAnswerer : IDisposable
{
    private readonly List<string> _seen = new();
    private volatile bool _stopped;

    public DialogAnswerer(Action<Form, string> answer)
    {
        var thread = new Thread(() =>
        {
            // Forms are remembered by reference so each one is answered once, although every 100
            // ms poll sees it again.
            var handled = new HashSet<Form>();
            while (!_stopped)
            {
                Form[] open;
                // Enumerating OpenForms while forms open or close can throw
                // InvalidOperationException; that round then handles no forms.
                try { open = Application.OpenForms.Cast<Form>().ToArray(); }
                catch (InvalidOperationException) { open = Array.Empty<Form>(); }

                // handled.Add sits last in the filter, so a form is marked as handled only once it
                // has a handle and is visible.
                foreach (var form in open.Where(f => f.IsHandleCreated && f.Visible && handled.Add(f)))
                {
                    // BeginInvoke runs the callback on the form's own UI thread, where setting
                    // DialogResult closes a modal dialog.
                    form.BeginInvoke(new Action(() =>
                    {
                        var text = TextOf(form);
                        lock (_seen) _seen.Add(text);
                        answer(form, text);
                    }));
                }

                Thread.Sleep(100);
            }
        }) { IsBackground = true };
        thread.Start();
    }

    public IReadOnlyList<string> Seen { get { lock (_seen) return _seen.ToList(); } }

    public static string TextOf(Control control)
        => control.Text + "\n" + string.Join("\n", control.Controls.Cast<Control>().Select(TextOf));

    /// <summary>
    /// Only ends the poll loop after its current sleep; callbacks already posted to forms can still
    /// run and be recorded.
    /// </summary>
    public void Dispose() => _stopped = true;
}
