/*
 * Builds three worksheets of a ClosedXML export from the shared _dateFilteredTrades list: one row
 * per trade, one row per symbol with totals and ratios, and one row per calendar day. Each method
 * adds a sheet with a fixed name and applies the sheet styling. It then writes and styles a header
 * row in row 1 and fills data rows from row 2, giving each row its fill and coloring the P&L
 * cells. Last, it freezes the header, sets an auto-filter over the used range, applies column
 * number formats and auto-sizes the columns.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.IO;
using System.Text.Json;
using Microsoft.Win32;
using ClosedXML.Excel;
using TradeMetricsApp.Models;
using TradeMetricsApp.Services;
using Button = System.Windows.Controls.Button;
using MessageBox = System.Windows.MessageBox;
using Binding = System.Windows.Data.Binding;
using Size = System.Windows.Size;

namespace TradeMetricsApp
{
    public partial class MainWindow : Window
    {
        private void WriteExportTradesSheet(XLWorkbook workbook)
        {
            var ws = workbook.Worksheets.Add("Trades");
            StyleExportWorksheet(ws);

            string[] headers =
            {
                "Date", "Symbol", "P&L", "P&L %", "Qty", "Entry Price", "Exit Price",
                "Hold Time", "Reason", "Journal", "Source File", "Source Row"
            };

            for (var i = 0; i < headers.Length; i++)
                ws.Cell(1, i + 1).Value = headers[i];

            StyleExportHeaderRow(ws.Range(1, 1, 1, headers.Length));

            var row = 2;
            // Newest day comes first, but within a day trades run from earliest to latest time,
            // with source row order breaking ties. For example, 2024-05-02 09:31 is followed by
            // 2024-05-02 14:10 and then 2024-05-01 10:00.
            foreach (var trade in _dateFilteredTrades.OrderByDescending(x => x.TradeDate.Date).ThenBy(x => x.TradeDate.TimeOfDay).ThenBy(x => x.SourceRowNumber))
            {
                ws.Cell(row, 1).Value = trade.TradeDate;
                // The format is set on each date cell as it is written, so it shows both the date
                // and the time of the trade.
                ws.Cell(row, 1).Style.DateFormat.Format = "yyyy-MM-dd h:mm:ss AM/PM";
                ws.Cell(row, 2).Value = trade.Symbol;
                ws.Cell(row, 3).Value = trade.NetPnl;
                ws.Cell(row, 4).Value = trade.PnlPercent;
                ws.Cell(row, 5).Value = trade.Quantity;
                ws.Cell(row, 6).Value = trade.EntryPrice;
                ws.Cell(row, 7).Value = trade.ExitPrice;
                // The hold time is written as the TimeSpan's text form rather than as a numeric
                // duration, so Excel treats this column as text.
                ws.Cell(row, 8).Value = trade.HoldTime?.ToString();
                ws.Cell(row, 9).Value = trade.EntryReason;
                ws.Cell(row, 10).Value = trade.EntryNotePreview;
                ws.Cell(row, 11).Value = trade.SourceFile;
                ws.Cell(row, 12).Value = trade.SourceRowNumber;
                // The row number is passed along so the fill can vary from one row to the next.
                ApplyRowFill(ws.Range(row, 1, row, headers.Length), row);
                ApplyPnlCellStyle(ws.Cell(row, 3), trade.NetPnl);

                row++;
            }

            ws.SheetView.FreezeRows(1);
            // With no trades, row stays at 2, so the filter range covers only the header row.
            ws.Range(1, 1, Math.Max(row - 1, 1), headers.Length).SetAutoFilter();

            ApplyCurrencyNumberFormat(ws.Column(3));
            ApplyCurrencyNumberFormat(ws.Column(6));
            ApplyCurrencyNumberFormat(ws.Column(7));
            // The three format sections show positive values as a percent, negative values in red
            // with a minus sign, and zero as a dash.
            ws.Column(4).Style.NumberFormat.Format = "0.00%;[Red]-0.00%;-";
            ws.Columns().AdjustToContents();
            // Column widths are clamped after auto-sizing: the journal column ends between 28 and
            // 46. An auto width of 60 becomes 46, and an auto width of 10 becomes 28.
            ws.Column(10).Width = Math.Min(Math.Max(ws.Column(10).Width, 28), 46);
            ws.Column(11).Width = Math.Min(Math.Max(ws.Column(11).Width, 34), 62);
        }

        private void WriteExportTickerSheet(XLWorkbook workbook)
        {
            var ws = workbook.Worksheets.Add("Tickers");
            StyleExportWorksheet(ws);

            string[] headers =
            {
                "Symbol", "Trades", "Distinct Days", "Net P&L", "Gross Win", "Gross Loss",
                "Avg / Trade", "Avg P&L %", "Win Rate %", "Profit Factor"
            };

            for (var i = 0; i < headers.Length; i++)
                ws.Cell(1, i + 1).Value = headers[i];

            StyleExportHeaderRow(ws.Range(1, 1, 1, headers.Length));

            var row = 2;
            // Symbols are grouped without regard to case, so "aapl" and "AAPL" fall into one row
            // whose key is the first spelling met. The finished rows are sorted by net P&L,
            // highest first.
            foreach (var item in _dateFilteredTrades
                         .GroupBy(x => x.Symbol, StringComparer.OrdinalIgnoreCase)
                         .Select(g =>
                         {
                             var list = g.ToList();
                             var grossWin = list.Where(x => x.NetPnl > 0).Sum(x => x.NetPnl);
                             // The losses are summed as negative values and then made positive.
                             // For example, -30 and -20 give 50.
                             var grossLossAbs = Math.Abs(list.Where(x => x.NetPnl < 0).Sum(x => x.NetPnl));
                             var net = list.Sum(x => x.NetPnl);
                             return new
                             {
                                 Symbol = g.Key,
                                 Trades = list.Count,
                                 DistinctDays = list.Select(x => x.TradeDate.Date).Distinct().Count(),
                                 Net = net,
                                 GrossWin = grossWin,
                                 GrossLossAbs = grossLossAbs,
                                 AvgPerTrade = list.Count > 0 ? net / list.Count : 0m,
                                 AvgPnlPercent = CalculateAveragePnlPercent(list),
                                 WinRate = list.Count > 0 ? (decimal)list.Count(x => x.NetPnl > 0) * 100 / list.Count : 0m,
                                 ProfitFactor = grossLossAbs > 0 ? grossWin / grossLossAbs : 0m
                             };
                         })
                         .OrderByDescending(x => x.Net))
            {
                ws.Cell(row, 1).Value = item.Symbol;
                ws.Cell(row, 2).Value = item.Trades;
                ws.Cell(row, 3).Value = item.DistinctDays;
                ws.Cell(row, 4).Value = item.Net;
                ws.Cell(row, 5).Value = item.GrossWin;
                ws.Cell(row, 6).Value = item.GrossLossAbs;
                ws.Cell(row, 7).Value = item.AvgPerTrade;
                ws.Cell(row, 8).Value = item.AvgPnlPercent;
                // Dividing by 100 turns 75 into 0.75, so the "0.0%" format on column 9 shows
                // 75.0%.
                ws.Cell(row, 9).Value = item.WinRate / 100m;
                ws.Cell(row, 10).Value = item.ProfitFactor;
                ApplyRowFill(ws.Range(row, 1, row, headers.Length), row);
                ApplyPnlCellStyle(ws.Cell(row, 4), item.Net);
                // Both the net P&L and the average per trade are colored by sign.
                ApplyPnlCellStyle(ws.Cell(row, 7), item.AvgPerTrade);

                row++;
            }

            ws.SheetView.FreezeRows(1);
            ws.Range(1, 1, Math.Max(row - 1, 1), headers.Length).SetAutoFilter();

            ApplyCurrencyNumberFormat(ws.Column(4));
            ApplyCurrencyNumberFormat(ws.Column(5));
            ApplyCurrencyNumberFormat(ws.Column(6));
            ApplyCurrencyNumberFormat(ws.Column(7));
            ws.Column(8).Style.NumberFormat.Format = "0.00%;[Red]-0.00%;-";
            ws.Column(9).Style.NumberFormat.Format = "0.0%";
            ws.Column(10).Style.NumberFormat.Format = "0.00";
            ws.Columns().AdjustToContents();
        }

        private void WriteExportVolumeSheet(XLWorkbook workbook)
        {
            var ws = workbook.Worksheets.Add("Day Activity");
            StyleExportWorksheet(ws);

            string[] headers =
            {
                "Date", "Day Type", "Total Shares", "Trades", "Shares / Trade", "Gross Win", "Gross Loss", "Net P&L"
            };

            for (var i = 0; i < headers.Length; i++)
                ws.Cell(1, i + 1).Value = headers[i];

            StyleExportHeaderRow(ws.Range(1, 1, 1, headers.Length));

            var row = 2;
            // Trades are grouped by calendar date, dropping the time of day. Days are ordered by
            // total shares first, then by the size of the net P&L regardless of sign, then by
            // newest date.
            foreach (var item in _dateFilteredTrades
                         .GroupBy(x => x.TradeDate.Date)
                         .Select(g =>
                         {
                             var list = g.ToList();
                             var net = list.Sum(x => x.NetPnl);
                             return new
                             {
                                 Date = g.Key,
                                 DayType = net > 0 ? "Green Day" : net < 0 ? "Red Day" : "Flat Day",
                                 TotalShares = list.Sum(x => Math.Abs(x.Quantity)),
                                 Trades = list.Count,
                                 SharesPerTrade = list.Count > 0 ? (decimal)list.Sum(x => Math.Abs(x.Quantity)) / list.Count : 0m,
                                 GrossWin = list.Where(x => x.NetPnl > 0).Sum(x => x.NetPnl),
                                 GrossLossAbs = Math.Abs(list.Where(x => x.NetPnl < 0).Sum(x => x.NetPnl)),
                                 Net = net
                             };
                         })
                         .OrderByDescending(x => x.TotalShares).ThenByDescending(x => Math.Abs(x.Net)).ThenByDescending(x => x.Date))
            {
                ws.Cell(row, 1).Value = item.Date;
                // Only the date is shown, since every row in this sheet stands for a whole day.
                ws.Cell(row, 1).Style.DateFormat.Format = "yyyy-MM-dd";
                ws.Cell(row, 2).Value = item.DayType;
                ws.Cell(row, 3).Value = item.TotalShares;
                ws.Cell(row, 4).Value = item.Trades;
                ws.Cell(row, 5).Value = item.SharesPerTrade;
                ws.Cell(row, 6).Value = item.GrossWin;
                ws.Cell(row, 7).Value = item.GrossLossAbs;
                ws.Cell(row, 8).Value = item.Net;
                ApplyRowFill(ws.Range(row, 1, row, headers.Length), row);
                ApplyPnlCellStyle(ws.Cell(row, 8), item.Net);

                row++;
            }

            ws.SheetView.FreezeRows(1);
            ws.Range(1, 1, Math.Max(row - 1, 1), headers.Length).SetAutoFilter();
            // Only the money columns get the currency format; share counts and trade counts keep
            // the default number format.
            ApplyCurrencyNumberFormat(ws.Column(6));
            ApplyCurrencyNumberFormat(ws.Column(7));
            ApplyCurrencyNumberFormat(ws.Column(8));
            ws.Columns().AdjustToContents();
        }

    }
}
