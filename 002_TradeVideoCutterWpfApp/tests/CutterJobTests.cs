using System.Globalization;
using System.Reflection;
using TradeVideoCutter.Core.Models;
using TradeVideoCutter.WpfApp.ViewModels;
using Xunit;

namespace TradeVideoCutter.App.Tests;

public sealed class CutterJobTests
{
    /// <summary>
    /// Import and the segments that validation, export and the run read. Their public entries also
    /// show WPF message boxes, which do not load here, so the private steps they call are used.
    /// </summary>
    [Fact]
    public void Imported_pnl_reaches_the_segments_unchanged_under_a_decimal_comma_culture()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tvc-app-tests-" + Guid.NewGuid().ToString("N"))).FullName);
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            var vm = new MainViewModel();
            Invoke(vm, "ImportTradesFromRaw", "Time,Symbol,Side,Qty,Price\n09:31:05,AAPL,B,100,189.50\n09:35:10,AAPL,S,100,190.25\n", "clipboard");

            var segment = Assert.Single((IReadOnlyList<CutSegment>)Invoke(vm, "CurrentSegmentsFromGrid")!);
            Assert.Equal(75.00m, segment.TotalPnl);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    private static object? Invoke(MainViewModel vm, string name, params object[] args)
        => typeof(MainViewModel).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(vm, args);
}
