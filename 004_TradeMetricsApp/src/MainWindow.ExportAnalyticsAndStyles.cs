/*
 * Builds the "Analytics" worksheet of an Excel export with ClosedXML, summarising the trades in
 * `_dateFilteredTrades` four ways: by 15-minute time of day, by weekday, by entry-price bucket and
 * by setup reason. Each summary is a list of six-value rows (label, trade count, net P&L, average
 * P&L, average P&L percent, win percent) that `WriteExportTable` lays out as a titled table.
 * `StyleExportWorksheet` and `WriteExportTitleBlock` set sheet-wide defaults and the banner first,
 * so later per-range styles override them. `SetExportCellValue` keeps numbers and dates typed, so
 * Excel formats can apply to them. The remaining helpers style cards, header rows and currency
 * columns.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using TradeMetricsApp.Models;
using TradeMetricsApp.Services;
using Microsoft.Win32;
using ClosedXML.Excel;

namespace TradeMetricsApp;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    private void WriteExportAnalyticsSheet(XLWorkbook workbook)
    {
        // `Worksheets.Add` needs a name not already in the workbook, so this method can run only
        // once per workbook.
        var sheet = workbook.Worksheets.Add("Analytics");
        StyleExportWorksheet(sheet);

        WriteExportTitleBlock(sheet, "Breakdown Export");
        sheet.Cell(3, 1).Value = "Generated from the current global date range. Sections below mirror the app analytics.";
        sheet.Range(3, 1, 3, 12).Merge();
        sheet.Range(3, 1, 3, 12).Style.Font.FontColor = XLColor.FromHtml("#475569");

        // `ToTimeBucket15m` returns a pair: `Item1` is the label written to the sheet and `Item2`
        // is the sort key. Rows come out in key order. Win % is winners × 100 / count, and a trade
        // with NetPnl of exactly zero is not a winner. For example, 3 winners out of 4 trades give
        // 75.
        var timeRows = _dateFilteredTrades
            .GroupBy(x => ToTimeBucket15m(x.TradeDate.TimeOfDay))
            .OrderBy(g => g.Key.Item2)
            .Select(g => new object[]
            {
                g.Key.Item1,
                g.Count(),
                g.Sum(x => x.NetPnl),
                g.Count() > 0 ? g.Average(x => x.NetPnl) : 0m,
                CalculateAveragePnlPercent(g),
                g.Count() > 0 ? (decimal)g.Count(x => x.NetPnl > 0m) * 100m / g.Count() : 0m
            })
            .ToList();
        // The four tables sit in a 2×2 grid. Time and weekday tables start at row 5, in columns 1
        // and 7. Entry price and setup tables start below the taller of the two (title, header,
        // data and a blank row), never above row 24.
        WriteExportTable(sheet, 5, 1, "Performance by Time of Day",
            new[] { "Time Bucket", "Trades", "Net P&L", "Avg / Trade", "Avg P&L %", "Win %" },
            timeRows,
            currencyColumns: new[] { 3, 4 },
            percentColumns: new[] { 6 },
            ratioPercentColumns: new[] { 5 },
            pnlColumns: new[] { 3, 4 });

        // The weekday name is stored as text in the row. Sorting parses that text back into a
        // `DayOfWeek` and orders it by `ToWeekdaySortOrder`, not by the enum's Sunday-first
        // numbering. Days with no trades get no row.
        var weekdayRows = _dateFilteredTrades
            .GroupBy(x => x.TradeDate.DayOfWeek)
            .Select(g => new object[]
            {
                g.Key.ToString(),
                g.Count(),
                g.Sum(x => x.NetPnl),
                g.Count() > 0 ? g.Average(x => x.NetPnl) : 0m,
                CalculateAveragePnlPercent(g),
                g.Count() > 0 ? (decimal)g.Count(x => x.NetPnl > 0m) * 100m / g.Count() : 0m
            })
            .OrderBy(x => ToWeekdaySortOrder(Enum.Parse<DayOfWeek>(x[0]!.ToString()!)))
            .ToList();
        WriteExportTable(sheet, 5, 7, "Performance by Day of Week",
            new[] { "Weekday", "Trades", "Net P&L", "Avg / Trade", "Avg P&L %", "Win %" },
            weekdayRows,
            currencyColumns: new[] { 3, 4 },
            percentColumns: new[] { 6 },
            ratioPercentColumns: new[] { 5 },
            pnlColumns: new[] { 3, 4 });

        // Trades without an entry price are left out of this table. They still count in the other
        // three tables, so the trade totals can differ between tables.
        var entryPriceRows = _dateFilteredTrades
            .Where(x => x.EntryPrice.HasValue)
            .GroupBy(x => ToPriceBucket(x.EntryPrice!.Value))
            .OrderBy(g => g.Key.Item2)
            .Select(g => new object[]
            {
                g.Key.Item1,
                g.Count(),
                g.Sum(x => x.NetPnl),
                g.Count() > 0 ? g.Average(x => x.NetPnl) : 0m,
                CalculateAveragePnlPercent(g),
                g.Count() > 0 ? (decimal)g.Count(x => x.NetPnl > 0m) * 100m / g.Count() : 0m
            })
            .ToList();
        // Example: 26 time buckets give 5 + 2 + 26 + 1 = 34, so the lower tables start at row 34.
        // With 10 buckets the sum is 18, and the floor of 24 applies. Only the two upper tables
        // are measured, so both lower tables share one start row.
        var lowerStartRow = Math.Max(24, 5 + 2 + Math.Max(timeRows.Count, weekdayRows.Count) + 1);
        WriteExportTable(sheet, lowerStartRow, 1, "Performance by Entry Price",
            new[] { "Bucket", "Trades", "Net P&L", "Avg / Trade", "Avg P&L %", "Win %" },
            entryPriceRows,
            currencyColumns: new[] { 3, 4 },
            percentColumns: new[] { 6 },
            ratioPercentColumns: new[] { 5 },
            pnlColumns: new[] { 3, 4 });

        // Reasons are trimmed and grouped without regard to case, so "Breakout" and "breakout "
        // land in one group. The label is the first trimmed form met in the data. Rows are ranked
        // by net P&L, highest first, and only the top 20 are kept. Blank or missing reasons are
        // skipped.
        var setupRows = _dateFilteredTrades
            .Where(x => !string.IsNullOrWhiteSpace(x.EntryReason))
            .GroupBy(x => x.EntryReason!.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(g => new object[]
            {
                g.Key,
                g.Count(),
                g.Sum(x => x.NetPnl),
                g.Count() > 0 ? g.Average(x => x.NetPnl) : 0m,
                CalculateAveragePnlPercent(g),
                g.Count() > 0 ? (decimal)g.Count(x => x.NetPnl > 0m) * 100m / g.Count() : 0m
            })
            .OrderByDescending(x => (decimal)x[2]!)
            .Take(20)
            .ToList();
        WriteExportTable(sheet, lowerStartRow, 7, "Performance by Setup Reason",
            new[] { "Reason", "Trades", "Net P&L", "Avg / Trade", "Avg P&L %", "Win %" },
            setupRows,
            currencyColumns: new[] { 3, 4 },
            percentColumns: new[] { 6 },
            ratioPercentColumns: new[] { 5 },
            pnlColumns: new[] { 3, 4 });

        // Column widths are fitted to content before wrapping is switched on for columns 1–12.
        // Wrapping then only affects text wider than those fitted widths.
        sheet.Columns().AdjustToContents();
        sheet.Columns(1, 12).Style.Alignment.WrapText = true;
    }

    /// <summary>
    /// Sets sheet-wide defaults: the font, vertical centring, and thin grey inner and outer
    /// borders. Styles set later on ranges override these.
    /// </summary>
    private static void StyleExportWorksheet(IXLWorksheet sheet)
    {
        sheet.Style.Font.FontName = "Segoe UI";
        sheet.Style.Font.FontSize = 10.5;
        sheet.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        sheet.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
        sheet.Style.Border.InsideBorderColor = XLColor.FromHtml("#E2E8F0");
        sheet.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        sheet.Style.Border.OutsideBorderColor = XLColor.FromHtml("#CBD5E1");
    }

    /// <summary>
    /// Merges A1:H2 into one dark banner cell with large white bold text. It removes the outer
    /// border that the sheet-wide defaults would otherwise draw around it.
    /// </summary>
    private static void WriteExportTitleBlock(IXLWorksheet sheet, string title)
    {
        var range = sheet.Range(1, 1, 2, 8).Merge();
        range.Value = title;
        range.Style.Fill.BackgroundColor = XLColor.FromHtml("#0F172A");
        range.Style.Font.FontColor = XLColor.White;
        range.Style.Font.FontSize = 18;
        range.Style.Font.Bold = true;
        range.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
        range.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        range.Style.Border.OutsideBorder = XLBorderStyleValues.None;
    }

    /// <summary>
    /// Gives a range a light fill, bold slate text and a thin bottom border.
    /// </summary>
    private static void StyleExportMetaRow(IXLRange row)
    {
        row.Style.Fill.BackgroundColor = XLColor.FromHtml("#F8FAFC");
        row.Style.Font.FontColor = XLColor.FromHtml("#334155");
        row.Style.Font.Bold = true;
        row.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
        row.Style.Border.BottomBorderColor = XLColor.FromHtml("#CBD5E1");
    }

    /// <summary>
    /// Draws a three-row card across `firstColumn`..`lastColumn`, starting at `topRow`: a title
    /// row, a large value row and a wrapped detail row. `isCurrency` takes precedence over
    /// `isPercent`. A `pnlValue` of zero counts as a gain and is coloured green.
    /// </summary>
    private static void WriteMetricCard(IXLWorksheet sheet, int topRow, int firstColumn, int lastColumn, string title, object value, string detail, bool isCurrency = false, bool isPercent = false, decimal? pnlValue = null)
    {
        var titleRange = sheet.Range(topRow, firstColumn, topRow, lastColumn).Merge();
        titleRange.Value = title;
        titleRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#DBEAFE");
        titleRange.Style.Font.FontColor = XLColor.FromHtml("#1D4ED8");
        titleRange.Style.Font.Bold = true;

        var valueRange = sheet.Range(topRow + 1, firstColumn, topRow + 1, lastColumn).Merge();
        SetExportCellValue(valueRange.Cell(1, 1), value);
        valueRange.Style.Font.FontSize = 16;
        valueRange.Style.Font.Bold = true;
        valueRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        if (isCurrency)
        {
            valueRange.Style.NumberFormat.Format = "$#,##0.00;[Red]-$#,##0.00";
        }
        else if (isPercent)
        {
            // The percent branch overwrites the value with text. For example, 12.34 becomes the
            // string "12.3%", so the cell holds text rather than a number.
            valueRange.Style.NumberFormat.Format = "0.0";
            valueRange.Cell(1, 1).Value = $"{Convert.ToDecimal(value):N1}%";
        }

        var detailRange = sheet.Range(topRow + 2, firstColumn, topRow + 2, lastColumn).Merge();
        detailRange.Value = detail;
        detailRange.Style.Font.FontColor = XLColor.FromHtml("#475569");
        detailRange.Style.Alignment.WrapText = true;
        detailRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

        // The fill and outline are applied to all three rows together, after the per-row styling.
        var bodyRange = sheet.Range(topRow, firstColumn, topRow + 2, lastColumn);
        bodyRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#F8FAFC");
        bodyRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        bodyRange.Style.Border.OutsideBorderColor = XLColor.FromHtml("#CBD5E1");

        if (pnlValue.HasValue)
        {
            valueRange.Style.Font.FontColor = pnlValue.Value >= 0 ? XLColor.FromHtml("#15803D") : XLColor.FromHtml("#B91C1C");
        }
    }

    /// <summary>
    /// Writes a title row at `startRow`, headers at `startRow + 1`, and one sheet row per entry of
    /// `rows` from `startRow + 2` onward. Column numbers in the format lists are 1-based within the
    /// table. For example, column 3 of a table starting at column 7 is sheet column 9. Each row
    /// array must hold at least `headers.Count` values. Entries beyond that are ignored.
    /// </summary>
    private static void WriteExportTable(
        IXLWorksheet sheet,
        int startRow,
        int startColumn,
        string title,
        IReadOnlyList<string> headers,
        IReadOnlyList<object[]> rows,
        IReadOnlyList<int>? currencyColumns = null,
        IReadOnlyList<int>? percentColumns = null,
        IReadOnlyList<int>? ratioPercentColumns = null,
        IReadOnlyList<int>? pnlColumns = null,
        IReadOnlyList<int>? dateColumns = null)
    {
        var titleRange = sheet.Range(startRow, startColumn, startRow, startColumn + headers.Count - 1).Merge();
        titleRange.Value = title;
        titleRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#E2E8F0");
        titleRange.Style.Font.Bold = true;
        titleRange.Style.Font.FontColor = XLColor.FromHtml("#0F172A");

        for (var i = 0; i < headers.Count; i++)
            sheet.Cell(startRow + 1, startColumn + i).Value = headers[i];

        StyleExportHeaderRow(sheet.Range(startRow + 1, startColumn, startRow + 1, startColumn + headers.Count - 1));

        var row = startRow + 2;
        foreach (var values in rows)
        {
            for (var col = 0; col < headers.Count; col++)
                SetExportCellValue(sheet.Cell(row, startColumn + col), values[col]);

            // `ApplyRowFill` receives the absolute sheet row number, not the row's index within
            // the table.
            ApplyRowFill(sheet.Range(row, startColumn, row, startColumn + headers.Count - 1), row);

            if (dateColumns is not null)
            {
                foreach (var col in dateColumns)
                    sheet.Cell(row, startColumn + col - 1).Style.DateFormat.Format = "yyyy-MM-dd";
            }

            if (currencyColumns is not null)
            {
                // This formats the entire sheet column, not just the table cell. It is re-applied
                // on every data row, and it reaches any other table sharing that column.
                foreach (var col in currencyColumns)
                    ApplyCurrencyNumberFormat(sheet.Column(startColumn + col - 1));
            }

            if (percentColumns is not null)
            {
                // The numeric value is replaced by text with one decimal place. For example,
                // 66.666 becomes "66.7%", and null becomes "0.0%". The text is written after the
                // value has been stored.
                foreach (var col in percentColumns)
                    sheet.Cell(row, startColumn + col - 1).Value = $"{Convert.ToDecimal(values[col - 1] ?? 0m):N1}%";
            }

            if (ratioPercentColumns is not null)
            {
                foreach (var col in ratioPercentColumns)
                {
                    var cell = sheet.Cell(row, startColumn + col - 1);
                    var value = values[col - 1];
                    if (value is decimal d)
                    {
                        cell.Value = d;
                        // The Excel percent format multiplies the stored number by 100, so 0.125
                        // displays as 12.50%. Negative values show in red, and zero shows as "-".
                        cell.Style.NumberFormat.Format = "0.00%;[Red]-0.00%;-";
                    }
                    else
                    {
                        // A non-decimal value leaves the cell empty but keeps its formatting, so
                        // the row keeps its layout.
                        cell.Clear(XLClearOptions.Contents);
                    }
                }
            }

            if (pnlColumns is not null)
            {
                foreach (var col in pnlColumns)
                {
                    var value = values[col - 1];
                    // P&L styling is applied only to decimal values. Other types keep their plain
                    // cell style.
                    if (value is decimal pnl)
                    {
                        ApplyPnlCellStyle(sheet.Cell(row, startColumn + col - 1), pnl);
                    }
                }
            }

            row++;
        }
    }

    private static void StyleExportHeaderRow(IXLRange range)
    {
        range.Style.Fill.BackgroundColor = XLColor.FromHtml("#0F172A");
        range.Style.Font.FontColor = XLColor.White;
        range.Style.Font.Bold = true;
        range.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
    }

    /// <summary>
    /// Matches on the runtime type so that dates, numbers and booleans reach Excel as typed values.
    /// Number and date formats then apply to them. Any other type is stored as the text from its
    /// `ToString`.
    /// </summary>
    private static void SetExportCellValue(IXLCell cell, object? value)
    {
        switch (value)
        {
            case null:
                // A null clears the cell's content, so an empty cell is left rather than "null".
                cell.Clear(XLClearOptions.Contents);
                break;
            case DateTime dateValue:
                cell.Value = dateValue;
                break;
            case string textValue:
                cell.Value = textValue;
                break;
            case int intValue:
                cell.Value = intValue;
                break;
            case long longValue:
                cell.Value = longValue;
                break;
            case double doubleValue:
                cell.Value = doubleValue;
                break;
            case decimal decimalValue:
                cell.Value = decimalValue;
                break;
            case bool boolValue:
                cell.Value = boolValue;
                break;
            default:
                cell.Value = value.ToString();
                break;
        }
    }

    /// <summary>
    /// Shows negative amounts in red with a leading minus. For example, -1234.5 displays as
    /// -$1,234.50, and 1234.5 as $1,234.50.
    /// </summary>
    private static void ApplyCurrencyNumberFormat(IXLColumn column)
    {
        column.Style.NumberFormat.Format = "$#,##0.00;[Red]-$#,##0.00";
    }
}
