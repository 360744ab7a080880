using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Windows;

namespace TradeMetricsPlayer;

/// <summary>
/// Starts the player with the video given as the first argument, or none. The player is single
/// instance: a second launch hands its arguments to the running window as "TMOPEN:" + JSON and
/// exits. The mutex and pipe names come from the app name (per user).
/// </summary>
internal static class Program
{
    private const string AppName = "TradeReviewPlayer";
    private const string LaunchPrefix = "TMOPEN:";

    [STAThread]
    private static int Main(string[] args)
    {
        var instanceName = AppName + "." + Environment.UserName;
        var pipeName = instanceName + ".Launch";
        using var mutex = new Mutex(initiallyOwned: true, @"Local\" + instanceName + ".SingleInstance", out var isFirstInstance);
        if (!isFirstInstance && TryForwardLaunch(pipeName, args))
        {
            return 0;
        }

        var app = new System.Windows.Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        var window = new MainWindow(args.Length > 0 ? args[0] : null);
        if (isFirstInstance)
        {
            StartLaunchListener(pipeName, window);
        }

        return app.Run(window);
    }

    private static bool TryForwardLaunch(string pipeName, string[] args)
    {
        // A relative path is resolved here: the running player has its own working folder.
        var launchPath = args.Length > 0 ? args[0] : string.Empty;
        if (!string.IsNullOrWhiteSpace(launchPath) && !Uri.TryCreate(launchPath, UriKind.Absolute, out _))
        {
            launchPath = Path.GetFullPath(launchPath);
        }

        var payload = LaunchPrefix + JsonSerializer.Serialize(new
        {
            LaunchPath = launchPath,
            RawArgs = string.Join("\t", args),
            CommandLine = Environment.CommandLine
        });
        try
        {
            using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.Out);
            pipe.Connect(2000);
            var bytes = Encoding.UTF8.GetBytes(payload);
            pipe.Write(bytes, 0, bytes.Length);
            return true;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException)
        {
            return false;
        }
    }

    /// <summary>Each connection carries one launch; it is handed to the window on its dispatcher.</summary>
    private static void StartLaunchListener(string pipeName, MainWindow window)
    {
        var listener = new Thread(() =>
        {
            while (true)
            {
                try
                {
                    using var server = new NamedPipeServerStream(pipeName, PipeDirection.In, 1);
                    server.WaitForConnection();
                    using var reader = new StreamReader(server, Encoding.UTF8);
                    var payload = reader.ReadToEnd();
                    window.Dispatcher.BeginInvoke(() => window.HandleExternalLaunch(payload));
                }
                catch (IOException)
                {
                    Thread.Sleep(200);
                }
            }
        })
        { IsBackground = true, Name = AppName + " launch listener" };
        listener.Start();
    }
}
