/*
 * Tests the trade-workbook pipeline on real .xlsx files written with ClosedXML. It covers file
 * discovery, parsing of a hand-kept journal and of the video cutter's own export, aggregation into
 * the dashboard and calendar, and reasons and notes written back to a workbook or a sidecar file.
 * WriteJournalWorkbook builds the shared journal fixture, and each test writes into its own
 * NewFolder so files never collide.
 */
using System.Globalization;
using ClosedXML.Excel;
using TradeMetricsApp.Models;
using TradeMetricsApp.Services;
using TradeVideoCutter.Core.Models;
using TradeVideoCutter.Core.Services;
using Xunit;

namespace TradeMetricsApp.Tests;

public sealed class TradeWorkbookTests
{
    /// <summary>The journal layout: date carried down, a bracketed loss and a TOTAL row.</summary>
    private static string WriteJournalWorkbook(string folder, string name = "journal_04-08-2026.xlsx")
    {
        var path = Path.Combine(folder, name);
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Trades");
        string[] headers = { "Date", "Time", "Symbol", "Side", "Qty", "Entry Price", "Exit Price", "P&L", "Hold Time" };
        for (var i = 0; i < headers.Length; i++) ws.Cell(1, i + 1).Value = headers[i];
        // Only the first data row has a real date cell; row 3 leaves Date empty and must take this
        // date from the row above.
        ws.Cell(2, 1).Value = new DateTime(2026, 4, 8);
        // The lowercase symbol must come back as "AAPL", and the text time must combine with the
        // date cell.
        ws.Cell(2, 2).Value = "09:31:05"; ws.Cell(2, 3).Value = "aapl"; ws.Cell(2, 4).Value = "SELL"; ws.Cell(2, 5).Value = 100;
        ws.Cell(2, 6).Value = 10.00; ws.Cell(2, 7).Value = 10.50; ws.Cell(2, 8).Value = 50; ws.Cell(2, 9).Value = "00:02:30";
        ws.Cell(3, 2).Value = "10:15:00"; ws.Cell(3, 3).Value = "TSLA"; ws.Cell(3, 4).Value = "COVER"; ws.Cell(3, 5).Value = 50;
        // A loss in brackets must read as −25, and "3 min" is a hold written as words rather than
        // as a clock time.
        ws.Cell(3, 8).Value = "(25.00)"; ws.Cell(3, 9).Value = "3 min";
        // A Total row that the parser must not count as a trade, so the journal gives two trades.
        ws.Cell(4, 3).Value = "Total"; ws.Cell(4, 8).Value = 25;
        wb.SaveAs(path);
        return path;
    }

    [Fact]
    public void A_scan_finds_the_files_reads_both_layouts_and_builds_the_dashboard()
    {
        var root = TestEnvironment.NewFolder("scan");
        var journal = WriteJournalWorkbook(root);
        var session = Directory.CreateDirectory(Path.Combine(root, "cut", "04-09-2026 Thursday")).FullName;
        var cutterExport = Path.Combine(session, "Trades 04-09-2026 Thursday.xlsx");
        // A buy of 10 at 400.00 and a sell of 10 at 402.50 make one MSFT trade of 10 × 2.50 = 25,
        // dated at its 09:40 exit.
        var computed = new TradeMetricsCalculator().Compute(new PasteParser()
            .Parse("Date/Time,Symbol,Side,Qty,Price\n2026-04-09 09:31:05,MSFT,B,10,400.00\n2026-04-09 09:40:00,MSFT,S,10,402.50\n").Events);
        new ExcelExporter().Export(cutterExport, computed, Array.Empty<CutSegment>());
        var clip = Path.Combine(session, "Winning Trades", "Trade 01 MSFT Winner.mkv");
        Directory.CreateDirectory(Path.GetDirectoryName(clip)!);
        // An empty clip in the session's Winning Trades folder, which discovery must still list as
        // a video.
        File.WriteAllText(clip, "");
        // A "~$" file next to the export, which discovery must leave out of the Excel list.
        File.WriteAllText(Path.Combine(session, "~$Trades 04-09-2026 Thursday.xlsx"), "");
        // An Archive folder with its own workbook and video; excluding it as lowercase "archive"
        // requires a case-insensitive match.
        var skipped = Directory.CreateDirectory(Path.Combine(root, "Archive")).FullName;
        WriteJournalWorkbook(skipped, "old.xlsx");
        File.WriteAllText(Path.Combine(skipped, "old.mp4"), "");

        var discovery = new FileDiscoveryService().Discover(root, new List<string> { "archive" });
        var parse = new ExcelTradeParser().ParseFiles(discovery.ExcelFiles);
        var aggregate = new TradeAggregationService().Build(parse.Trades);

        // Excel files must come back in case-insensitive ordinal order, which puts the "cut" path
        // before the journal.
        Assert.Equal(new[] { cutterExport, journal }.OrderBy(p => p, StringComparer.OrdinalIgnoreCase), discovery.ExcelFiles);
        Assert.Equal(new[] { clip }, discovery.VideoFiles);
        Assert.Empty(parse.Errors);
        var aapl = Assert.Single(parse.Trades, t => t.Symbol == "AAPL");
        Assert.Equal(new DateTime(2026, 4, 8, 9, 31, 5), aapl.TradeDate);
        // "00:02:30" is 150 s.
        Assert.Equal(TimeSpan.FromSeconds(150), aapl.HoldTime);
        var tsla = Assert.Single(parse.Trades, t => t.Symbol == "TSLA");
        Assert.Equal(-25m, tsla.NetPnl);
        Assert.Equal(new DateTime(2026, 4, 8, 10, 15, 0), tsla.TradeDate);
        var msft = Assert.Single(parse.Trades, t => t.Symbol == "MSFT");
        Assert.Equal(25m, msft.NetPnl);
        Assert.Equal(new DateTime(2026, 4, 9, 9, 40, 0), msft.TradeDate);
        Assert.Equal(3, parse.Trades.Count);

        // Net is 50 − 25 + 25 = 50, and two winners out of three give 200/3 ≈ 66.67 %, compared to
        // four decimal places.
        Assert.Equal(50m, aggregate.ProfitLoss.NetPnl);
        Assert.Equal(200m / 3m, aggregate.ProfitLoss.SuccessRatePct, 4);
        Assert.Equal(50m, aggregate.Winners.LargestGain);
        Assert.Equal(-25m, aggregate.Losers.LargestLoss);
        // The MSFT trade, the newest at 09:40 on the later day, comes first.
        Assert.Equal(msft, aggregate.Trades[0]);
        var april = Assert.Single(aggregate.MonthlyCalendars);
        Assert.Equal("2026-04", april.MonthKey);
        var wednesday = april.Weeks.SelectMany(w => w.Days).Single(d => d.DayKey == "2026-04-08");
        // Wednesday is 50 − 25 = 25 over two trades, and both trades come from the journal alone.
        Assert.Equal(25m, wednesday.NetPnl);
        Assert.Equal(2, wednesday.TradeCount);
        Assert.Equal(new[] { journal }, wednesday.SourceWorkbookPaths);
    }

    [Fact]
    public void The_apps_own_exports_are_never_read_back()
    {
        var folder = TestEnvironment.NewFolder("export");
        var path = WriteJournalWorkbook(folder);
        using (var wb = new XLWorkbook(path))
        {
            // Once the workbook carries the export mark, the parser must skip it silently,
            // returning neither trades nor errors.
            ExportWorkbookIdentity.MarkWorkbook(wb);
            wb.Save();
        }

        var parse = new ExcelTradeParser().ParseFiles(new[] { path });

        Assert.Empty(parse.Trades);
        Assert.Empty(parse.Errors);
    }

    [Fact]
    public void A_percent_typed_as_text_is_read_as_that_percent()
    {
        // The sheet has no Date column, so the date in the file name is the only date these rows
        // can get.
        var path = Path.Combine(TestEnvironment.NewFolder("percent"), "trades 2026-04-08.xlsx");
        using (var wb = new XLWorkbook())
        {
            var ws = wb.AddWorksheet("Trades");
            ws.Cell(1, 1).Value = "Time"; ws.Cell(1, 2).Value = "Symbol"; ws.Cell(1, 3).Value = "P&L"; ws.Cell(1, 4).Value = "P&L %";
            ws.Cell(2, 1).Value = "09:31:05"; ws.Cell(2, 2).Value = "AAPL"; ws.Cell(2, 3).Value = 50; ws.Cell(2, 4).Value = "5%";
            ws.Cell(3, 1).Value = "09:45:00"; ws.Cell(3, 2).Value = "AAPL"; ws.Cell(3, 3).Value = 20; ws.Cell(3, 4).Value = 2;
            wb.SaveAs(path);
        }

        var trades = new ExcelTradeParser().ParseFiles(new[] { path }).Trades.OrderBy(t => t.TradeDate).ToList();

        // The text "5%" gives 0.05, and a plain 2 in the same column gives 0.02, which means bare
        // numbers are taken as whole percents.
        Assert.Equal(0.05m, trades[0].PnlPercent);
        Assert.Equal(0.02m, trades[1].PnlPercent);
        Assert.Equal("5.00%", trades[0].PnlPercentDisplay);
    }

    [Fact]
    public void Date_time_cells_keep_their_time_without_a_time_column_and_hold_texts_add_up()
    {
        var path = Path.Combine(TestEnvironment.NewFolder("datetime"), "journal.xlsx");
        using (var wb = new XLWorkbook())
        {
            var ws = wb.AddWorksheet("Trades");
            ws.Cell(1, 1).Value = "DateTime"; ws.Cell(1, 2).Value = "Symbol"; ws.Cell(1, 3).Value = "Side";
            ws.Cell(1, 4).Value = "Qty"; ws.Cell(1, 5).Value = "P&L"; ws.Cell(1, 6).Value = "Hold Time";
            // A date-time cell with no Time column keeps its time; the hold "1 min 30 sec" must
            // add up to 90 s.
            ws.Cell(2, 1).Value = new DateTime(2026, 3, 10, 9, 41, 0); ws.Cell(2, 2).Value = "AAPL"; ws.Cell(2, 5).Value = 50; ws.Cell(2, 6).Value = "1 min 30 sec";
            // A date-time written as text, without seconds, must parse the same way.
            ws.Cell(3, 1).Value = "2026-03-10 13:05"; ws.Cell(3, 2).Value = "TSLA"; ws.Cell(3, 5).Value = -25; ws.Cell(3, 6).Value = "45 sec";
            // No date cell here, so MSFT takes only the day from the row above, at midnight.
            ws.Cell(4, 2).Value = "MSFT"; ws.Cell(4, 5).Value = 10; ws.Cell(4, 6).Value = "5 min";
            wb.SaveAs(path);
        }

        var trades = new ExcelTradeParser().ParseFiles(new[] { path }).Trades.ToDictionary(t => t.Symbol);

        Assert.Equal(new DateTime(2026, 3, 10, 9, 41, 0), trades["AAPL"].TradeDate);
        Assert.Equal(new DateTime(2026, 3, 10, 13, 5, 0), trades["TSLA"].TradeDate);
        Assert.Equal(new DateTime(2026, 3, 10), trades["MSFT"].TradeDate);
        Assert.Equal(new TimeSpan?[] { TimeSpan.FromSeconds(90), TimeSpan.FromSeconds(45), TimeSpan.FromMinutes(5) },
            new[] { "AAPL", "TSLA", "MSFT" }.Select(s => trades[s].HoldTime));
    }

    [Fact]
    public void Reasons_and_notes_go_to_the_journal_tab_or_beside_a_locked_workbook()
    {
        var folder = TestEnvironment.NewFolder("reasons");
        var path = WriteJournalWorkbook(folder);
        var reasons = new TradeReasonService();
        var trade = new ExcelTradeParser().ParseFiles(new[] { path }).Trades.Single(t => t.Symbol == "AAPL");
        // The rich note is the prefix plus the base64 of UTF-8 FlowDocument XAML; when reread, its
        // preview must be plain text with one line per paragraph and no bold.
        var richNote = "TMJ-RICH-1:" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(
            "<FlowDocument xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"><Paragraph><Run FontWeight=\"Bold\">Waited</Run><Run> for the retest</Run></Paragraph><Paragraph><Run>Sized down</Run></Paragraph></FlowDocument>"));

        // The padded reason must be stored trimmed.
        var savedReason = reasons.SaveReason(trade, " Breakout ");
        var savedNote = reasons.SaveNote(trade, richNote);
        var reread = new ExcelTradeParser().ParseFiles(new[] { path }).Trades.Single(t => t.Symbol == "AAPL");

        Assert.Equal("Workbook tab", savedReason.StorageTarget);
        Assert.Equal("Workbook tab", savedNote.StorageTarget);
        using (var wb = new XLWorkbook(path))
        {
            Assert.Equal("Breakout", wb.Worksheet("Journal").Cell(2, 3).GetString());
        }
        Assert.Equal("Breakout", reread.EntryReason);
        Assert.Equal("Waited for the retest\nSized down", reread.EntryNotePreview);

        var tsla = new ExcelTradeParser().ParseFiles(new[] { path }).Trades.Single(t => t.Symbol == "TSLA");
        SaveReasonResult lockedSave;
        // FileShare.None holds the workbook exclusively, so the service cannot write it and must
        // fall back to a sidecar next to it.
        using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            lockedSave = reasons.SaveReason(tsla, "Fade");
        }

        Assert.True(lockedSave.Success);
        Assert.Equal("Sidecar file", lockedSave.StorageTarget);
        Assert.True(File.Exists(path + ".trade-metrics-reasons.json"));
        // A fresh parse must pick up the sidecar reason even though the workbook itself was never
        // changed.
        Assert.Equal("Fade", new ExcelTradeParser().ParseFiles(new[] { path }).Trades.Single(t => t.Symbol == "TSLA").EntryReason);

        // A later save wins wherever it lands: clearing through the tab drops the sidecar copy, and
        // a save beside the locked workbook overrides the tab.
        Assert.Equal("Workbook tab", reasons.SaveReason(tsla, "").StorageTarget);
        using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            reasons.SaveReason(trade, "Retest");
            reasons.SaveNote(trade, "Sized up");
        }
        var latest = new ExcelTradeParser().ParseFiles(new[] { path }).Trades.ToDictionary(t => t.Symbol);
        // A cleared reason reads back as an empty string, not as null.
        Assert.Equal("", latest["TSLA"].EntryReason);
        Assert.Equal("Retest", latest["AAPL"].EntryReason);
        Assert.Equal("Sized up", latest["AAPL"].EntryNotePreview);
    }

    [Fact]
    public void Text_amounts_keep_their_decimals_under_a_decimal_comma_culture()
    {
        var path = WriteJournalWorkbook(TestEnvironment.NewFolder("comma"));
        var culture = CultureInfo.CurrentCulture;
        // de-DE uses a decimal comma, so a culture-bound parse of "(25.00)" would not give −25;
        // the test expects the same value as under en-US.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            Assert.Equal(-25m, new ExcelTradeParser().ParseFiles(new[] { path }).Trades.Single(t => t.Symbol == "TSLA").NetPnl);
        }
        finally
        {
            // Restored in finally so later tests on this thread keep en-US even if the assert
            // fails.
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void Split_legs_without_quantities_average_their_prices()
    {
        var path = Path.Combine(TestEnvironment.NewFolder("legs"), "Trades 04-08-2026 Wednesday.xlsx");
        using (var wb = new XLWorkbook())
        {
            // Two S legs with an empty Qty; their P&L adds up to 25 + 25 = 50.
            wb.AddWorksheet("Trades").Cell(1, 1).InsertData(new[]
            {
                new object[] { "Date", "Time", "Time In Trade", "Symbol", "Side", "Price", "P&L/Share", "Total P&L", "Qty" },
                new object[] { 1, "09:31:00", "00:01:00", "AAPL", "S", 10.50, 0.50, 25, "" },
                new object[] { 1, "09:35:00", "00:02:00", "AAPL", "S", 11.50, 0.50, 25, "" },
            });
            wb.SaveAs(path);
        }

        var trade = Assert.Single(new ExcelTradeParser().ParseFiles(new[] { path }).Trades);

        Assert.Equal(50m, trade.NetPnl);
        Assert.Equal(10.50m, trade.EntryPrice);
        // The exit is the plain mean of the two leg prices, (10.50 + 11.50) / 2 = 11.00, since
        // there are no quantities to weight them.
        Assert.Equal(11.00m, trade.ExitPrice);
    }
}
