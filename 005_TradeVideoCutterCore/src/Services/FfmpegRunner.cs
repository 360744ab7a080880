using System.Diagnostics;

namespace TradeVideoCutter.Core.Services;

public sealed class FfmpegRunner
{
    public async Task<int> RunAsync(string ffmpegPath, string arguments, Action<string> log, CancellationToken ct = default)
    {
        // Both streams are redirected so the tool's progress output can be passed to the log.
        var startInfo = new ProcessStartInfo
        {
            FileName = ffmpegPath,
            Arguments = arguments,
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            CreateNoWindow = true,
        };
        using var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        // A null Data marks end of stream and is not forwarded to the log.
        process.OutputDataReceived += (_, e) => { if (e.Data != null) log(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) log(e.Data); };
        process.Start();
        // Both streams are read asynchronously so neither pipe fills and stalls the process.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // The token cancels this wait and kills the process, so nothing keeps writing output after
        // the caller gave up. ExitCode is read only after the process has exited.
        try
        {
            await process.WaitForExitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(entireProcessTree: true); } catch { }
            throw;
        }
        return process.ExitCode;
    }
}
