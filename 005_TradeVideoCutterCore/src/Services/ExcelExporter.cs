/*
 * Builds an Excel workbook with ClosedXML from a computed trade result, an optional list of
 * cancelled or rejected orders and the list of video cut segments. Export adds the sheets in a
 * fixed order, so that order is also the tab order, and saves the file only after all four are
 * written. Before the Trades sheet writes the calculator's rows, it replays them through a FIFO
 * lot queue per trade, which can split one closing fill into several per-lot rows.
 * CalculatePnlPercent then works out a percentage for each displayed row. The Daily Totals sheet
 * formats cells by fixed row positions, which depend on the order of its metric list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClosedXML.Excel;
using TradeVideoCutter.Core.Models;

namespace TradeVideoCutter.Core.Services;

/// <summary>
/// Stateless apart from the workbook built inside each Export call. Every helper is static and only
/// writes into the worksheet it adds.
/// </summary>
public sealed class ExcelExporter
{
    public void Export(string xlsxPath, ComputedTradesResult computed, IReadOnlyList<CutSegment> cuts,
        IReadOnlyList<NonExecutedTradeRow>? nonExecutedTrades = null)
    {
        // One workbook with Trades, Summary, Daily Totals and Cuts sheets.
        using var wb = new XLWorkbook();
        // A null list of non-executed orders becomes an empty array, so WriteTrades can test Count
        // without a null check.
        WriteTrades(wb, computed, nonExecutedTrades ?? Array.Empty<NonExecutedTradeRow>());
        WriteSummary(wb, computed);
        WriteDailyTotals(wb, computed);
        WriteCuts(wb, cuts);
        // Nothing reaches disk until this call. An exception in any sheet writer leaves no file,
        // and the using statement still disposes the workbook.
        wb.SaveAs(xlsxPath);
    }

    /// <summary>
    /// Recovers the entry price from the closing price and the per-share P&amp;L, then returns
    /// P&amp;L divided by that entry price as a fraction. Rows with no PnlPerShare, such as opening
    /// fills, return null.
    /// </summary>
    internal static decimal? CalculatePnlPercent(TradeRow row)
    {
        if (!row.PnlPerShare.HasValue)
            return null;

        // Side is trimmed and upper-cased, so " sell" and "S" both count as closing a long.
        string side = (row.Side ?? string.Empty).Trim().ToUpperInvariant();
        // A sell closing a long has pnl = price - entry, so entry = price - pnl. For example,
        // selling at 10.50 with 0.50 per share gives an entry of 10.00 and 0.05, which the column
        // shows as 5.00%. A buy or cover closing a short has pnl = entry - price, so entry = price
        // + pnl. Any other side yields zero.
        decimal entryPrice = side switch
        {
            "S" or "SELL" => row.Price - row.PnlPerShare.Value,
            "B" or "BUY" or "BC" or "COVER" => row.Price + row.PnlPerShare.Value,
            _ => decimal.Zero,
        };

        // A zero or negative entry price, which includes any unrecognised side, returns null
        // instead of dividing, and the P&L % cell stays empty.
        return entryPrice > decimal.Zero
            ? row.PnlPerShare.Value / entryPrice
            : null;
    }

    /// <summary>
    /// Row 1 holds the headers, row 2 a merged date banner, and fills start at row 3. Freezing two
    /// rows keeps both the headers and the banner visible.
    /// </summary>
    private static void WriteTrades(XLWorkbook wb, ComputedTradesResult computed,
        IReadOnlyList<NonExecutedTradeRow> nonExecutedTrades)
    {
        var ws = wb.Worksheets.Add("Trades");

        // The sheet shows the expanded rows, not computed.TradeRows as given, so split closes
        // appear as several rows.
        var tradeRowsForDisplay = ExpandTradeRowsForSheet(computed.TradeRows);

        // Row-per-fill layout (one row per B/S fill, $ formats on money cells, coloured P&L,
        // frozen header): Time In Trade (hh:mm:ss), Symbol, Side, Price, P&L/Share, Total P&L, P&L %, Qty, Buying Power.
        var headers = new[] { "Date","Time","Time In Trade","Symbol","Side","Price","P&L/Share","Total P&L","P&L %","Qty","Buying Power" };
        for (int i = 0; i < headers.Length; i++)
        {
            ws.Cell(1, i + 1).Value = headers[i];
            ws.Cell(1, i + 1).Style.Font.Bold = true;
        }

        ws.Cell(2, 1).Value = computed.SessionDate.ToString("MM/dd/yy");
        ws.Range(2, 1, 2, headers.Length).Merge();
        ws.Cell(2, 1).Style.Font.Bold = true;
        ws.Cell(2, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

        // After the loop, row points one past the last fill. The cancelled-orders table and the
        // conditional-format ranges below both start from this value.
        int row = 3;
        foreach (var r in tradeRowsForDisplay)
        {
            ws.Cell(row, 1).Value = r.TradeNumber;
            ws.Cell(row, 2).Value = r.Time.ToString(@"hh\:mm\:ss");
            ws.Cell(row, 3).Value = r.TimeInTrade.HasValue ? r.TimeInTrade.Value.ToString(@"hh\:mm\:ss") : "";
            ws.Cell(row, 4).Value = r.Symbol;
            ws.Cell(row, 5).Value = r.Side;
            ws.Cell(row, 6).Value = (double)r.Price;
            if (r.PnlPerShare.HasValue) ws.Cell(row, 7).Value = (double)r.PnlPerShare.Value;
            if (r.TotalPnl.HasValue) ws.Cell(row, 8).Value = (double)r.TotalPnl.Value;
            // The percentage is computed from the displayed row, so each per-lot part of a split
            // close gets its own percentage from its own PnlPerShare.
            var pnlPct = CalculatePnlPercent(r);
            if (pnlPct.HasValue) ws.Cell(row, 9).Value = (double)pnlPct.Value;
            ws.Cell(row, 10).Value = r.Quantity;
            if (r.BuyingPower.HasValue) ws.Cell(row, 11).Value = (double)r.BuyingPower.Value;
            row++;
        }

        // Cancelled / rejected orders as a separate table below the fills; they don't contribute
        // to Time In Trade or P&L, which derive from actual B/S fills only.
        if (nonExecutedTrades.Count > 0)
        {
            // Leaves one blank row between the fills and the cancelled-orders heading.
            row += 1;
            ws.Cell(row, 1).Value = "Cancelled / Rejected Trades";
            ws.Range(row, 1, row, 4).Merge();
            ws.Cell(row, 1).Style.Font.Bold = true;
            ws.Cell(row, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            ws.Cell(row, 1).Style.Fill.BackgroundColor = XLColor.FromHtml("#E8E8E8");
            row++;

            var extraHeaders = new[] { "Time", "Symbol", "Price", "Qty" };
            for (int i = 0; i < extraHeaders.Length; i++)
            {
                ws.Cell(row, i + 1).Value = extraHeaders[i];
                ws.Cell(row, i + 1).Style.Font.Bold = true;
                ws.Cell(row, i + 1).Style.Fill.BackgroundColor = XLColor.FromHtml("#3D3D3D");
                ws.Cell(row, i + 1).Style.Font.FontColor = XLColor.White;
            }
            row++;

            // Orders are listed by time, and orders at the same time are ordered by symbol,
            // ignoring case.
            foreach (var r in nonExecutedTrades.OrderBy(x => x.Time).ThenBy(x => x.Symbol, StringComparer.OrdinalIgnoreCase))
            {
                ws.Cell(row, 1).Value = r.Time.ToString(@"hh\:mm\:ss");
                ws.Cell(row, 2).Value = r.Symbol;
                if (r.Price.HasValue)
                {
                    ws.Cell(row, 3).Value = (double)r.Price.Value;
                    // This table's Price sits in column 3, which has no column-wide money format
                    // because the fills use it for Time In Trade text. The cell therefore gets its
                    // own format.
                    ws.Cell(row, 3).Style.NumberFormat.Format = "$#,##0.00;-$#,##0.00";
                }
                if (r.Quantity.HasValue) ws.Cell(row, 4).Value = r.Quantity.Value;
                row++;
            }
        }

        // $ formats on money columns (Price col 6, P&L/Share col 7, Total P&L col 8)
        ws.Column(6).Style.NumberFormat.Format = "$#,##0.00;-$#,##0.00";
        ws.Column(7).Style.NumberFormat.Format = "$#,##0.00;-$#,##0.00";
        ws.Column(8).Style.NumberFormat.Format = "$#,##0.00;-$#,##0.00";
        // The third section of this format writes a dash for an exact zero, and negatives are
        // shown in red.
        ws.Column(9).Style.NumberFormat.Format = "0.00%;[Red]-0.00%;-";
        // Buying Power (col 11)
        ws.Column(11).Style.NumberFormat.Format = "$#,##0.00;-$#,##0.00";
        // Header fill
        ws.Range(1, 1, 1, headers.Length).Style.Fill.BackgroundColor = XLColor.FromHtml("#222831");
        ws.Range(1, 1, 1, headers.Length).Style.Font.FontColor = XLColor.White;
        // Conditional P&L coloring (P&L/Share col 7, Total P&L col 8, P&L % col 9)
        if (row > 3)
        {
            var pnlRange = ws.Range(3, 7, row - 1, 7);
            pnlRange.AddConditionalFormat().WhenGreaterThan(0).Font.FontColor = XLColor.Green;
            pnlRange.AddConditionalFormat().WhenLessThan(0).Font.FontColor = XLColor.Red;
            var pnlTotalRange = ws.Range(3, 8, row - 1, 8);
            pnlTotalRange.AddConditionalFormat().WhenGreaterThan(0).Font.FontColor = XLColor.Green;
            pnlTotalRange.AddConditionalFormat().WhenLessThan(0).Font.FontColor = XLColor.Red;
            var pnlPctRange = ws.Range(3, 9, row - 1, 9);
            pnlPctRange.AddConditionalFormat().WhenGreaterThan(0).Font.FontColor = XLColor.Green;
            pnlPctRange.AddConditionalFormat().WhenLessThan(0).Font.FontColor = XLColor.Red;
        }
        ws.Column(1).Width = 14; ws.Column(2).Width = 12; ws.Column(3).Width = 16; ws.Column(4).Width = 10;
        ws.Column(5).Width = 8; ws.Column(6).Width = 10; ws.Column(7).Width = 12; ws.Column(8).Width = 12;
        ws.Column(9).Width = 12; ws.Column(10).Width = 8; ws.Column(11).Width = 16;
        // The header row is always written, so RangeUsed is not null here. The filter covers every
        // used row, including the cancelled-orders table when it is present.
        ws.RangeUsed()!.SetAutoFilter();
        ws.SheetView.FreezeRows(2);
    }

    /// <summary>
    /// Rows grouped per trade in trade-number order; within a trade by time, opening fills before
    /// closing fills. Open lots are walked FIFO, and a closing fill that consumes several lots is
    /// split into one row per lot with that lot's time in trade and P&amp;L.
    /// </summary>
    private static IReadOnlyList<TradeRow> ExpandTradeRowsForSheet(IReadOnlyList<TradeRow> rows)
    {
        // Worked example: buy 100 at 10.00 at 09:30:00, buy 50 at 10.20 at 09:31:00, then sell 150
        // at 10.50 at 09:35:00. The sell becomes two rows. The first has 100 shares, 0.50 per
        // share, 50.00 total and 00:05:00 in trade. The second has 50 shares, 0.30 per share,
        // 15.00 total and 00:04:00 in trade.
        var result = new List<TradeRow>(rows.Count);
        // Groups are ordered by the trade number of their first row, and each group gets its own
        // empty lot queue, so lots never carry over between trades.
        foreach (var trade in rows.GroupBy(BuildTradeKey).OrderBy(g => g.First().TradeNumber))
        {
            var lots = new Queue<OpenLot>();
            // At equal times SideSortRank puts opening sides first, so the lot is queued before a
            // closer at the same second consumes it.
            foreach (var r in trade.OrderBy(x => x.Time).ThenBy(x => SideSortRank(x.Side)))
            {
                // Openers and closers are told apart by the filled fields, not by the side: a buy
                // may cover a short.
                if (!r.TimeInTrade.HasValue && !r.PnlPerShare.HasValue)
                {
                    // The opener is shown unchanged, and its price and quantity become a lot that
                    // later closers draw from.
                    lots.Enqueue(new OpenLot(r.Time, r.Price, r.Quantity));
                    result.Add(r);
                    continue;
                }

                // Only S or SELL prices the close as a long exit. Every other side is priced as
                // covering a short, with lot price minus fill price.
                bool closesLong = r.Side.Trim().ToUpperInvariant() is "S" or "SELL";
                var parts = new List<TradeRow>();
                int remaining = r.Quantity;
                // The loop stops when the closer is fully matched or the queue is empty. Any
                // quantity left over after the lots run out produces no row.
                while (remaining > 0 && lots.Count > 0)
                {
                    var lot = lots.Peek();
                    int take = Math.Min(remaining, lot.RemainingQty);
                    decimal perShare = closesLong ? r.Price - lot.Price : lot.Price - r.Price;
                    // The record copy keeps every other field of the closing row and replaces only
                    // the per-lot values.
                    parts.Add(r with
                    {
                        TimeInTrade = ComputeDuration(lot.EntryTime, r.Time),
                        PnlPerShare = perShare,
                        TotalPnl = perShare * take,
                        Quantity = take,
                    });
                    // OpenLot is a class, so the change made through the reference returned by
                    // Peek stays in the queued lot. A partly used lot stays at the front of the
                    // queue for the next closer.
                    lot.RemainingQty -= take;
                    remaining -= take;
                    if (lot.RemainingQty <= 0) lots.Dequeue();
                }

                // A close against a single lot (or none) keeps the calculator's own row.
                if (parts.Count > 1) result.AddRange(parts);
                else result.Add(r);
            }
        }

        return result;
    }

    /// <summary>
    /// Trimming and upper-casing the symbol puts rows such as "aapl " and "AAPL" with the same
    /// trade number into one group.
    /// </summary>
    private static string BuildTradeKey(TradeRow row)
        => $"{row.TradeNumber}|{row.Symbol.Trim().ToUpperInvariant()}";

    /// <summary>
    /// Rank 0 is for opening-type sides and rank 1 for closing-type sides. Anything else, including
    /// null, gets 2 and sorts after both at the same time.
    /// </summary>
    private static int SideSortRank(string? side)
    {
        string normalized = (side ?? "").Trim().ToUpperInvariant();
        return normalized switch
        {
            "BUY" or "SS" or "SHORT" or "B" => 0,
            "BC" or "COVER" or "SELL" or "S" => 1,
            _ => 2,
        };
    }

    /// <summary>
    /// Mutable remaining quantity for one opening fill while closers consume it in FIFO order.
    /// </summary>
    private sealed class OpenLot
    {
        public OpenLot(TimeSpan entryTime, decimal price, int remainingQty)
        {
            EntryTime = entryTime;
            Price = price;
            RemainingQty = remainingQty;
        }

        public TimeSpan EntryTime { get; }
        public decimal Price { get; }
        public int RemainingQty { get; set; }
    }

    /// <summary>
    /// An end earlier than the start is read as crossing midnight. For example, 23:59:30 to
    /// 00:00:30 gives 00:01:00.
    /// </summary>
    private static TimeSpan ComputeDuration(TimeSpan start, TimeSpan end)
    {
        if (end < start) end = end.Add(TimeSpan.FromDays(1));
        return end - start;
    }

    /// <summary>
    /// Writes one row per summary entry, starting at row 2. The P&amp;L colour rules are added only
    /// when at least one data row exists.
    /// </summary>
    private static void WriteSummary(XLWorkbook wb, ComputedTradesResult computed)
    {
        var ws = wb.Worksheets.Add("Summary");
        var headers = new[] { "Symbol","Closed Trades","Closed Qty","Total P&L","Avg Time In Trade" };
        for (int i = 0; i < headers.Length; i++)
        {
            ws.Cell(1, i + 1).Value = headers[i];
            ws.Cell(1, i + 1).Style.Font.Bold = true;
        }
        int r = 2;
        foreach (var s in computed.SummaryRows)
        {
            ws.Cell(r, 1).Value = s.Symbol;
            ws.Cell(r, 2).Value = s.ClosedTrades;
            ws.Cell(r, 3).Value = s.ClosedQty;
            ws.Cell(r, 4).Value = (double)s.TotalPnl;
            ws.Cell(r, 5).Value = s.AvgTimeInTrade.ToString(@"hh\:mm\:ss");
            r++;
        }
        ws.Column(4).Style.NumberFormat.Format = "$#,##0.00;-$#,##0.00";
        ws.Range(1, 1, 1, headers.Length).Style.Fill.BackgroundColor = XLColor.FromHtml("#222831");
        ws.Range(1, 1, 1, headers.Length).Style.Font.FontColor = XLColor.White;
        if (r > 2)
        {
            var plRange = ws.Range(2, 4, r - 1, 4);
            plRange.AddConditionalFormat().WhenGreaterThan(0).Font.FontColor = XLColor.Green;
            plRange.AddConditionalFormat().WhenLessThan(0).Font.FontColor = XLColor.Red;
        }
        ws.Column(1).Width = 12;
        ws.Column(2).Width = 14;
        ws.Column(3).Width = 12;
        ws.Column(4).Width = 14;
        ws.Column(5).Width = 18;
        ws.RangeUsed()!.SetAutoFilter();
        ws.SheetView.FreezeRows(1);
    }

    /// <summary>
    /// Writes one metric per row in the order of the metrics array, starting at row 2.
    /// </summary>
    private static void WriteDailyTotals(XLWorkbook wb, ComputedTradesResult computed)
    {
        var ws = wb.Worksheets.Add("Daily Totals");
        // Metric/value pair rows: time in trade (total, average, winning, losing), buying power,
        // P&L totals, number of trades and number of different symbols traded.
        var metrics = new (string label, Func<DailyTotals, object> value)[]
        {
            ("Total Time In Trade",                     d => d.TotalTimeInTrade.ToString(@"hh\:mm\:ss")),
            ("Average Time In Trade",                   d => d.AvgTimeInTrade.ToString(@"hh\:mm\:ss")),
            ("Average Time In Winning Trade",           d => d.AvgWinTimeInTrade.ToString(@"hh\:mm\:ss")),
            ("Average Time In Losing Trade",            d => d.AvgLossTimeInTrade.ToString(@"hh\:mm\:ss")),
            ("Total Buying Power",                      d => (double)d.TotalBuyingPower),
            ("Total P&L per Share",                     d => (double)d.TotalPnlPerShareSum),
            ("Total P&L (Day)",                         d => (double)d.TotalPnlDay),
            ("Total # trades taken",                    d => d.TotalTradesTaken),
            ("Total # different symbols traded",        d => d.TotalDifferentSymbols),
        };

        // The Metric/Value header is written after the array is defined. The data rows it sits
        // above follow in array order.
        ws.Cell(1, 1).Value = "Metric";
        ws.Cell(1, 2).Value = "Value";
        ws.Range(1, 1, 1, 2).Style.Font.Bold = true;
        ws.Range(1, 1, 1, 2).Style.Fill.BackgroundColor = XLColor.FromHtml("#222831");
        ws.Range(1, 1, 1, 2).Style.Font.FontColor = XLColor.White;
        int r = 2;
        foreach (var m in metrics)
        {
            ws.Cell(r, 1).Value = m.label;
            var v = m.value(computed.DailyTotals);
            // Maps the boxed value to a cell type. A decimal is stored as a double, and any other
            // type is stored as its text.
            switch (v) { case null: ws.Cell(r, 2).Value = ""; break; case string s: ws.Cell(r, 2).Value = s; break; case int i: ws.Cell(r, 2).Value = i; break; case long l: ws.Cell(r, 2).Value = l; break; case double d: ws.Cell(r, 2).Value = d; break; case decimal m2: ws.Cell(r, 2).Value = (double)m2; break; default: ws.Cell(r, 2).Value = v.ToString(); break; }
            r++;
        }
        // These row numbers assume the array order: Total Buying Power lands in row 6, P&L per
        // Share in row 7 and P&L (Day) in row 8. Reordering or inserting a metric shifts these
        // formats onto the wrong cells.
        ws.Cell(6, 2).Style.NumberFormat.Format = "$#,##0.00;-$#,##0.00";
        ws.Cell(7, 2).Style.NumberFormat.Format = "$#,##0.00;-$#,##0.00";
        ws.Cell(8, 2).Style.NumberFormat.Format = "$#,##0.00;-$#,##0.00";
        // Only the two P&L cells, rows 7 and 8, are coloured green or red, not Buying Power in row
        // 6.
        ws.Cell(7, 2).AddConditionalFormat().WhenGreaterThan(0).Font.FontColor = XLColor.Green;
        ws.Cell(7, 2).AddConditionalFormat().WhenLessThan(0).Font.FontColor = XLColor.Red;
        ws.Cell(8, 2).AddConditionalFormat().WhenGreaterThan(0).Font.FontColor = XLColor.Green;
        ws.Cell(8, 2).AddConditionalFormat().WhenLessThan(0).Font.FontColor = XLColor.Red;
        ws.Column(1).Width = 32;
        ws.Column(2).Width = 24;
        // Both borders cover the whole metric table, including the header.
        ws.RangeUsed()!.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        ws.RangeUsed()!.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
        ws.SheetView.FreezeRows(1);
    }

    /// <summary>
    /// Lists the cuts by trade number. OrderBy is stable, so cuts with the same number keep their
    /// input order.
    /// </summary>
    private static void WriteCuts(XLWorkbook wb, IReadOnlyList<CutSegment> cuts)
    {
        var ws = wb.Worksheets.Add("Cuts");
        var headers = new[] { "Trade #","Symbol","Entry","Exit","Pre (s)","Post (s)","Total P&L","Result","Notes" };
        for (int i = 0; i < headers.Length; i++)
        {
            ws.Cell(1, i + 1).Value = headers[i];
            ws.Cell(1, i + 1).Style.Font.Bold = true;
        }
        int r = 2;
        foreach (var c in cuts.OrderBy(x => x.TradeNumber))
        {
            ws.Cell(r, 1).Value = c.TradeNumber;
            ws.Cell(r, 2).Value = c.Symbol;
            ws.Cell(r, 3).Value = c.EntryTime.ToString(@"hh\:mm\:ss");
            ws.Cell(r, 4).Value = c.ExitTime.ToString(@"hh\:mm\:ss");
            ws.Cell(r, 5).Value = c.PreSeconds;
            ws.Cell(r, 6).Value = c.PostSeconds;
            if (c.TotalPnl.HasValue) ws.Cell(r, 7).Value = (double)c.TotalPnl.Value;
            ws.Cell(r, 8).Value = c.ResultTag;
            ws.Cell(r, 9).Value = c.Notes;
            r++;
        }
        ws.Column(7).Style.NumberFormat.Format = "$#,##0.00;-$#,##0.00";
        ws.Range(1, 1, 1, headers.Length).Style.Fill.BackgroundColor = XLColor.FromHtml("#222831");
        ws.Range(1, 1, 1, headers.Length).Style.Font.FontColor = XLColor.White;
        if (r > 2)
        {
            var pnlRange = ws.Range(2, 7, r - 1, 7);
            pnlRange.AddConditionalFormat().WhenGreaterThan(0).Font.FontColor = XLColor.Green;
            pnlRange.AddConditionalFormat().WhenLessThan(0).Font.FontColor = XLColor.Red;
        }
        // Unlike the other sheets, which use fixed widths, this sheet sizes its columns to their
        // contents because Notes text can vary in length.
        ws.Columns().AdjustToContents();
        ws.RangeUsed()!.SetAutoFilter();
        ws.SheetView.FreezeRows(1);
    }
}
