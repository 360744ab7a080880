using BelsaLia.Licensing;

namespace BelsaLia.Licensing.Example;

/// <summary>
/// The shortest app behind the licence gate: exit code 0 when access is granted, 1 when not.
/// </summary>
internal static class Program
{
    [STAThread]
    private static int Main()
    {
        Application.EnableVisualStyles();
        var options = new LicenseBootstrapOptions
        {
            AppId = "trade-video-cutter",
            ProductDisplayName = "Trade Video Cutter",
            RequiredTier = LicenseTier.Tier2
        };

        // The gate resumes on this thread's message loop, as it would inside a WinForms app.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        var gate = LicenseGate.EnsureAccessAsync(options);
        gate.ContinueWith(_ => Application.ExitThread(), TaskScheduler.FromCurrentSynchronizationContext());
        Application.Run();
        return gate.Status == TaskStatus.RanToCompletion && gate.Result ? 0 : 1;
    }
}
