/*
 * Exercises the import path end to end. Raw pasted text or a file goes through PasteParser into
 * events, and TradeMetricsCalculator pairs those events into trades with daily totals.
 * SegmentBuilder and Validator then turn events into checked segments. Each test feeds a small
 * literal input and asserts on the parsed events, warnings, pairs or segments. No state is shared
 * between tests, and the file tests write into a fresh temporary folder from TestEnvironment.
 */
using ClosedXML.Excel;
using TradeVideoCutter.Core.Models;
using TradeVideoCutter.Core.Services;
using Xunit;

namespace TradeVideoCutter.Tests;

public sealed class TradeImportTests
{
    /// <summary>
    /// Two AAPL fills form the baseline that several tests reuse or edit: a 100-share buy at 189.50
    /// and a sell at 190.25.
    /// </summary>
    private const string ExecutionsCsv = "Time,Symbol,Side,Qty,Price\n09:31:05,AAPL,B,100,189.50\n09:35:10,AAPL,S,100,190.25\n";

    /// <summary>
    /// Parses and computes in one step. Parse warnings are dropped here, so tests that check
    /// warnings call PasteParser directly.
    /// </summary>
    private static ComputedTradesResult Import(string raw) => new TradeMetricsCalculator().Compute(new PasteParser().Parse(raw).Events);

    [Fact]
    public void Pasted_executions_pair_into_one_winning_trade()
    {
        var computed = Import(ExecutionsCsv);

        var pair = Assert.Single(computed.TradePairs);
        Assert.Equal("AAPL", pair.Symbol);
        Assert.Equal(new TimeSpan(9, 31, 5), pair.EntryTime);
        Assert.Equal(new TimeSpan(9, 35, 10), pair.ExitTime);
        // P&L is (190.25 − 189.50) × 100 = 75.00.
        Assert.Equal(75.00m, pair.TotalPnl);
        Assert.Equal("Winner", pair.ResultTag);
        // Buying power is the entry cost, 100 × 189.50 = 18950.
        Assert.Equal(18950m, computed.DailyTotals.TotalBuyingPower);
        Assert.Equal(1, computed.DailyTotals.TotalTradesTaken);
    }

    [Fact]
    public void Pasted_round_trip_summary_gives_a_short_trade()
    {
        // A single summary row with open and close columns is split by the parser into an entry
        // event and an exit event.
        var parsed = new PasteParser().Parse(
            "Symbol\tOpen Time\tClose Time\tQty\tEntry Price\tExit Price\tP&L\tDirection\n" +
            "TSLA\t10:02:00\t10:07:30\t50\t251.00\t249.80\t60.00\tShort\n");

        // A Short row yields "SS" then "BC", in that order. The pair's P&L, (251.00 − 249.80) × 50
        // = 60.00, matches the row's own P&L column.
        Assert.Equal(new[] { "SS", "BC" }, parsed.Events.Select(e => e.Side));
        var pair = Assert.Single(new TradeMetricsCalculator().Compute(parsed.Events).TradePairs);
        Assert.Equal("TSLA", pair.Symbol);
        Assert.Equal(60.00m, pair.TotalPnl);
    }

    [Fact]
    public void Headerless_rows_are_read_by_their_cells()
    {
        // With no header, each cell is recognised by its content: here a date, a time, the symbol,
        // quantity, price and side, tab-separated.
        var parsed = new PasteParser().Parse("2024-03-04\t09:31:05\tAAPL\t100\t189.50\tB\n2024-03-04\t09:35:10\tAAPL\t100\t190.25\tS\n");

        Assert.Equal(2, parsed.Events.Count);
        Assert.All(parsed.Events, e => Assert.Equal(new DateTime(2024, 3, 4), e.Date));
        Assert.Equal(new TimeSpan(9, 31, 5), parsed.Events[0].TimeOfDay);
        Assert.Equal(189.50m, parsed.Events[0].Price);
        Assert.Equal(100, parsed.Events[0].Quantity);
        // The comma-separated form with no date column still yields the symbol for every row.
        Assert.Equal(new[] { "COST", "COST" }, new PasteParser().Parse("09:31:05,COST,B,10,700.00\n09:35:10,COST,S,10,701.00\n").Events.Select(e => e.Symbol));
    }

    [Fact]
    public void Headerless_am_pm_time_cell_is_not_taken_for_the_symbol()
    {
        // The "AM" of a date-time cell must not be taken for the symbol; the ticker in the next
        // cell is.
        Assert.Equal("AAPL", Assert.Single(new PasteParser().Parse("12/03/2024 9:31:05 AM,AAPL,B,100,189.50\n").Events).Symbol);
    }

    [Fact]
    public void Expired_order_is_not_paired_into_a_trade()
    {
        // The GE buy is Expired, so the later GE sell has no entry to pair with. Only the AAPL buy
        // and sell form a trade, even though the GE rows sit between them.
        var computed = Import(
            "Time,Symbol,Side,Qty,Price,Status\n09:31:05,AAPL,B,100,189.50,Filled\n09:32:00,GE,B,10,150.00,Expired\n" +
            "09:33:00,GE,S,10,151.00,Filled\n09:35:10,AAPL,S,100,190.25,Filled\n");

        Assert.Equal("AAPL", Assert.Single(computed.TradePairs).Symbol);
    }

    /// <summary>
    /// The second case carries a −05:00 offset. The expected hour 19 is the UTC instant of 14:31:05
    /// at that offset, while the date stays 2024-03-04.
    /// </summary>
    [Theory]
    [InlineData("Date/Time,Symbol,Side,Qty,Price\n03/04/2024 9:31:05 AM,AAPL,B,100,189.50\n", 9)]
    [InlineData("Date/Time,Symbol,Side,Qty,Price\n2024-03-04 14:31:05-0500,AAPL,B,100,189.50\n", 19)]
    public void Date_time_cells_keep_their_date_and_time(string raw, int expectedHour)
    {
        var ev = Assert.Single(new PasteParser().Parse(raw).Events);

        Assert.Equal(new DateTime(2024, 3, 4), ev.Date);
        Assert.Equal(new TimeSpan(expectedHour, 31, 5), ev.TimeOfDay);
        Assert.Equal("AAPL", ev.Symbol);
    }

    [Fact]
    public void A_row_without_symbol_is_skipped_and_the_rest_import()
    {
        // Inserts the row 09:33:00,,S,100,190.00 before the sell. Counting the header as row 1,
        // the inserted row is row 3, which the warning names.
        var parsed = new PasteParser().Parse(ExecutionsCsv.Replace("09:35:10", "09:33:00,,S,100,190.00\n09:35:10"));

        Assert.Equal(2, parsed.Events.Count);
        Assert.Contains("Skipped row 3: couldn't find symbol.", parsed.Warnings);
        // The skipped row does not disturb pairing: the buy and the 09:35:10 sell still form one
        // trade.
        Assert.Single(new TradeMetricsCalculator().Compute(parsed.Events).TradePairs);
    }

    [Fact]
    public void Import_files_xlsx_with_date_time_cells_and_csv()
    {
        // The xlsx holds real DateTime cells rather than text, so the parser must take both the
        // date and the time part from one cell.
        string dir = TestEnvironment.NewTempFolder();
        string xlsx = Path.Combine(dir, "trades.xlsx");
        using (var wb = new XLWorkbook())
        {
            var ws = wb.AddWorksheet("Fills");
            ws.Cell(1, 1).Value = "Time"; ws.Cell(1, 2).Value = "Symbol"; ws.Cell(1, 3).Value = "Side";
            ws.Cell(1, 4).Value = "Qty"; ws.Cell(1, 5).Value = "Price";
            ws.Cell(2, 1).Value = new DateTime(2024, 3, 4, 9, 31, 5);
            ws.Cell(2, 2).Value = "AAPL"; ws.Cell(2, 3).Value = "B"; ws.Cell(2, 4).Value = 100; ws.Cell(2, 5).Value = 189.50;
            ws.Cell(3, 1).Value = new DateTime(2024, 3, 4, 9, 35, 10);
            ws.Cell(3, 2).Value = "AAPL"; ws.Cell(3, 3).Value = "S"; ws.Cell(3, 4).Value = 100; ws.Cell(3, 5).Value = 190.25;
            wb.SaveAs(xlsx);
        }
        string csv = Path.Combine(dir, "trades.csv");
        File.WriteAllText(csv, ExecutionsCsv);

        var fromXlsx = new PasteParser().ParseFile(xlsx);
        Assert.Equal(new TimeSpan(9, 35, 10), fromXlsx.Events[1].TimeOfDay);
        Assert.Equal(new DateTime(2024, 3, 4), fromXlsx.Events[1].Date);
        Assert.Equal(75.00m, new TradeMetricsCalculator().Compute(fromXlsx.Events).TradePairs.Single().TotalPnl);
        // The same executions written as a .csv import as two events.
        Assert.Equal(2, new PasteParser().ParseFile(csv).Events.Count);

        string xls = Path.Combine(dir, "trades.xls");
        // The .xls extension is refused with NotSupportedException whatever the file holds.
        File.WriteAllText(xls, "x");
        Assert.Throws<NotSupportedException>(() => new PasteParser().ParseFile(xls));
    }

    [Fact]
    public void Xlsx_round_trips_with_date_cells_and_time_cells_keep_their_times()
    {
        string xlsx = Path.Combine(TestEnvironment.NewTempFolder(), "round-trips.xlsx");
        using (var wb = new XLWorkbook())
        {
            var day = new DateTime(2024, 12, 3);
            // Dates and times sit in separate columns here, a date cell and a TimeSpan cell for
            // each side, which the parser must combine.
            wb.AddWorksheet("Trades").Cell(1, 1).InsertData(new[]
            {
                new object[] { "Symbol", "Open Date", "Open Time", "Close Date", "Close Time", "Qty", "Entry Price", "Exit Price", "P&L", "Direction" },
                new object[] { "AAPL", day, new TimeSpan(9, 31, 5), day, new TimeSpan(9, 35, 10), 100, 189.50, 190.25, 75.00, "Long" },
                new object[] { "TSLA", day, new TimeSpan(9, 40, 0), day, new TimeSpan(9, 45, 30), 50, 250.00, 251.20, -60.00, "Short" },
            });
            wb.SaveAs(xlsx);
        }

        var pairs = new TradeMetricsCalculator().Compute(new PasteParser().ParseFile(xlsx).Events).TradePairs;

        Assert.Equal(new[] { "AAPL", "TSLA" }, pairs.Select(p => p.Symbol));
        Assert.Equal(new[] { new TimeSpan(9, 31, 5), new TimeSpan(9, 40, 0) }, pairs.Select(p => p.EntryTime));
        Assert.Equal(new[] { new TimeSpan(9, 35, 10), new TimeSpan(9, 45, 30) }, pairs.Select(p => p.ExitTime));
        // For the short TSLA row, (250.00 − 251.20) × 50 = −60.00, and the negative P&L survives
        // the round trip.
        Assert.Equal(new decimal?[] { 75.00m, -60.00m }, pairs.Select(p => p.TotalPnl));
    }

    [Fact]
    public void Events_without_pairs_become_default_segments_and_are_validated()
    {
        // A lone sell with no prior buy gives no trade pair.
        var events = new PasteParser().Parse("Time,Symbol,Side,Qty,Price\n09:31:05,AAPL,S,100,189.50\n").Events;
        Assert.Empty(new TradeMetricsCalculator().Compute(events).TradePairs);

        // SegmentBuilder still makes one segment from the unpaired event. The test expects an exit
        // 10 s after 09:31:05, the "Needs Review" tag, and the first argument, 30, as PreSeconds.
        var segment = Assert.Single(new SegmentBuilder().BuildSegments(events, 30, 45));
        Assert.Equal(new TimeSpan(9, 31, 15), segment.ExitTime);
        Assert.Equal("Needs Review", segment.ResultTag);
        Assert.Equal(30, segment.PreSeconds);

        var validator = new Validator();
        Assert.Empty(validator.Validate(new[] { segment }));
        // A copy with an empty symbol and zero duration yields both messages, in that order.
        var bad = segment with { Symbol = "", ExitTime = segment.EntryTime };
        Assert.Equal(new[] { "Missing symbol.", "Exit time must be after entry time." },
            validator.Validate(new[] { bad }).Select(i => i.Message));
    }
}
