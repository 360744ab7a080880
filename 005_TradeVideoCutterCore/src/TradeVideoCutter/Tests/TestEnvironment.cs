using System.Globalization;
using System.Runtime.CompilerServices;

namespace TradeVideoCutter.Tests;

/// <summary>Pins culture and time zone before any test runs; offsets in metadata become UTC clock times.</summary>
internal static class TestEnvironment
{
    [ModuleInitializer]
    internal static void Pin()
    {
        Environment.SetEnvironmentVariable("TZ", "UTC");
        TimeZoneInfo.ClearCachedData();
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo("en-US");
        CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = new CultureInfo("en-US");
    }

    internal static string NewTempFolder()
    {
        string dir = Path.Combine(Path.GetTempPath(), "tvc-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
