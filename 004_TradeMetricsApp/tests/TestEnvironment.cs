/*
 * Runs once when the test assembly loads and gives it one temporary data root and a fixed en-US
 * culture. The module initializer sets XDG_DATA_HOME and the culture for the whole process before
 * any code under test reads them. NewFolder hands out unique subfolders under that root.
 */
using System.Globalization;
using System.Runtime.CompilerServices;

namespace TradeMetricsApp.Tests;

/// <summary>Pins the culture and points the per-user data folder at a temporary one.</summary>
internal static class TestEnvironment
{
    /// <summary>
    /// The "N" GUID format is 32 hex digits with no hyphens, so every run gets a new root; nothing
    /// here deletes it.
    /// </summary>
    public static string DataHome { get; } = Path.Combine(Path.GetTempPath(), "tma-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Pin()
    {
        Directory.CreateDirectory(DataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        // Setting the defaults covers threads that start later, such as those async tests resume
        // on, and the next line covers the thread already running.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo("en-US");
        CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = new CultureInfo("en-US");
    }

    public static string NewFolder(string name)
    {
        // The random suffix keeps two calls with the same name in different folders.
        var path = Path.Combine(DataHome, name + "-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}
