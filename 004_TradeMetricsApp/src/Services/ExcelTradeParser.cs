/*
 * Reads Excel trade journals into a list of TradeRecord values and gathers per-file problems as
 * text messages instead of throwing. ParseFiles opens each workbook through WorkbookReadSnapshot
 * and skips workbooks marked as exports. It picks worksheets by name, then finds each sheet's
 * header row by scoring header text against an alias table that maps normalized labels to
 * TradeColumn kinds. Every data row below that header becomes a record. The row's date is carried
 * down from earlier rows or taken from the file name, entry, percent and hold values are derived
 * when missing, and reason and note text comes from TradeReasonService maps loaded once per file.
 * On the one column layout that carries trade numbers, rows sharing a symbol and number are merged
 * into a single trade, and each sheet's results are ordered by date and then by source row.
 */
using System.IO;
using System.Globalization;
using ClosedXML.Excel;
using TradeMetricsApp.Models;

namespace TradeMetricsApp.Services;

public sealed class ExcelTradeParser
{
    /// <summary>
    /// One reason service serves every file this parser reads; it supplies both the reason-sheet
    /// naming rule and the per-file reason and note maps.
    /// </summary>
    private readonly TradeReasonService _reasonService = new();

    /// <summary>
    /// Exceptions are caught per file, so one unreadable workbook adds an error line and the loop
    /// moves on to the next path. Trades that a failing file already appended from earlier sheets
    /// stay in the list, because each sheet's rows are added as soon as that sheet finishes. An
    /// empty sequence of paths gives empty Trades and Errors.
    /// </summary>
    public ParseResult ParseFiles(IEnumerable<string> files)
    {
        var trades = new List<TradeRecord>();
        var errors = new List<string>();

        foreach (var filePath in files)
        {
            try
            {
                // ParseWorkbook appends straight into the shared lists, so the result keeps the
                // order of the input paths.
                ParseWorkbook(filePath, trades, errors);
            }
            catch (Exception ex)
            {
                errors.Add($"Failed to parse {filePath}: {ex.Message}");
            }
        }

        return new ParseResult
        {
            Trades = trades,
            Errors = errors
        };
    }

    /// <summary>
    /// Adds this workbook's trades to output and its problems to errors; both lists already hold
    /// results from earlier files.
    /// </summary>
    private void ParseWorkbook(string filePath, List<TradeRecord> output, List<string> errors)
    {
        // The using declaration disposes the snapshot on every exit from this method, including
        // the early returns below.
        using var snapshot = WorkbookReadSnapshot.Open(filePath);
        var workbook = snapshot.Workbook;
        if (ExportWorkbookIdentity.IsMarkedExportWorkbook(workbook))
        {
            // Never re-ingest tool-generated *_by_Trade* exports — that created self-compounding
            // double-counts once those workbooks ended up inside a load folder.
            return;
        }

        // Returning here means the reason and note maps are never loaded for a workbook with no
        // sheets.
        if (!workbook.Worksheets.Any())
        {
            errors.Add($"No worksheets found in {filePath}.");
            return;
        }

        // The output list already holds trades from earlier files, so this baseline is what shows
        // whether this workbook added any rows.
        var initialCount = output.Count;
        var sawTradeLikeSheet = false;

        // Load Reason Sheets using the shared sheet naming + match rules.
        var reasonMap = _reasonService.LoadReasonMap(filePath, errors);

        // Like the reason map, the note map is loaded once per file and then looked up for every
        // sheet and row.
        var noteMap = _reasonService.LoadNoteMap(filePath, errors);

        // Sheets with "trade" anywhere in their name are preferred. Only when no sheet name
        // matches are all sheets tried, and the structure checks below then weed out the non-trade
        // ones.
        var worksheetsToParse = workbook.Worksheets
            .Where(x => x.Name.Contains("trade", StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (worksheetsToParse.Count == 0)
        {
            worksheetsToParse = workbook.Worksheets.ToList();
        }

        foreach (var worksheet in worksheetsToParse)
        {
            // Reason sheets are skipped even when their names contain "trade", so their rows never
            // become trades.
            if (TradeReasonService.IsReasonSheetName(worksheet.Name))
            {
                continue;
            }

            // RangeUsed gives null for a sheet with no used cells.
            var used = worksheet.RangeUsed();
            if (used is null)
            {
                continue;
            }

            // The header search and the empty-row test both stay inside these used-range bounds,
            // which are one-based like ClosedXML cell addresses.
            var firstRow = used.RangeAddress.FirstAddress.RowNumber;
            var lastRow = used.RangeAddress.LastAddress.RowNumber;
            var firstCol = used.RangeAddress.FirstAddress.ColumnNumber;
            var lastCol = used.RangeAddress.LastAddress.ColumnNumber;

            var (headerRow, columns) = DetectHeaderRow(worksheet, firstRow, lastRow, firstCol, lastCol);
            // A header row of 0 means no scanned row recognized any column. PnL and Symbol are the
            // two columns every kept row needs.
            if (headerRow == 0 || !columns.ContainsKey(TradeColumn.Pnl) || !columns.ContainsKey(TradeColumn.Symbol))
            {
                continue;
            }

            // Require at least one clear trade-detail marker so cover sheets, summaries,
            // report headers, and other non-trade worksheets are skipped.
            if (!HasTradeDetailColumns(columns))
            {
                continue;
            }

            sawTradeLikeSheet = true;
            // Only this exact column layout can carry trade numbers in its date column, which
            // later drive the merging of split rows.
            var isTradeVideoCutterTradeSheet = IsTradeVideoCutterTradeSheet(columns);

            // BelsaLia journal: Date / Time on each trade row. Fallback: file name.
            var currentDateFromFilename = TryExtractDateFromPath(filePath, out var fileDate) ? fileDate : (DateTime?)null;
            // The date starts from the file name for every sheet and is replaced by each row's
            // readable date, so rows without a date inherit the last one seen above them.
            DateTime? currentDate = currentDateFromFilename;

            var parsedRows = new List<ParsedTradeRow>();
            // Data rows run from just below the detected header to the last used row.
            for (var row = headerRow + 1; row <= lastRow; row++)
            {
                // A row counts as empty only when every cell across the used columns is empty.
                var emptyRow = worksheet.Row(row).Cells(firstCol, lastCol).ToList().All(x => x.IsEmpty());
                if (emptyRow)
                {
                    continue;
                }

                // Dates can be missing/inconsistent in some journals; do not drop trades due to date issues.
                // The row's own date cell keeps its time of day; a carried-down date gives none.
                DateTime? ownDateTime = null;
                // Only a date that passes TryParseTradeDate's year check updates the carried date,
                // so a trade number or stray text in this column leaves it unchanged.
                if (columns.TryGetValue(TradeColumn.TradeDate, out var dateCol) && TryParseTradeDate(worksheet.Cell(row, dateCol), out var rowDate))
                {
                    currentDate = rowDate.Date;
                    ownDateTime = rowDate;
                }

                // Rows whose PnL cell does not read as a number are dropped. This also drops
                // repeated headers and free-text notes.
                if (!TryParseDecimal(worksheet.Cell(row, columns[TradeColumn.Pnl]), out var pnl))
                {
                    continue;
                }

                var symbolCell = worksheet.Cell(row, columns[TradeColumn.Symbol]);
                // Upper-casing here lets the total-row check below match "Total", "total" and so
                // on.
                var symbol = symbolCell.GetString().Trim().ToUpperInvariant();
                if (string.IsNullOrWhiteSpace(symbol))
                {
                    // A row with a number in PnL but a blank symbol is still kept as a trade under
                    // this placeholder.
                    symbol = "UNKNOWN";
                }

                // Some journals include "Total" rows that have PnL but no symbol/date.
                // Those should not be counted as trades.
                if (symbol is "TOTAL" or "SUBTOTAL" or "GRANDTOTAL" or "ALL")
                {
                    continue;
                }

                // A row is dropped only when neither it, any row above it on this sheet, nor the
                // file name gave a date.
                if (currentDate is null)
                {
                    continue;
                }

                // A carried-down date has no time part, so without a readable time cell the trade
                // sits at midnight.
                var tradeDateTime = ownDateTime ?? currentDate.Value;
                if (columns.TryGetValue(TradeColumn.TradeTime, out var tradeTimeCol) &&
                    TryParseTimeOfDay(worksheet.Cell(row, tradeTimeCol), out var tradeTime))
                {
                    // Any date-time in the trade date column is cut to midnight before the time
                    // column is added, so a readable time cell alone sets the time of day.
                    tradeDateTime = tradeDateTime.Date + tradeTime;
                }

                int? tradeNumber = null;
                // The trade number comes from the date column: a cell there that does not read as
                // a trade date but does read as a positive integer, such as 3, is taken as the
                // trade's number.
                if (isTradeVideoCutterTradeSheet && columns.TryGetValue(TradeColumn.TradeDate, out var tradeDateColForId))
                {
                    var tradeDateCell = worksheet.Cell(row, tradeDateColForId);
                    if (!TryParseTradeDate(tradeDateCell, out _) && TryParseInt(tradeDateCell, out var parsedTradeNumber) && parsedTradeNumber > 0)
                    {
                        tradeNumber = parsedTradeNumber;
                    }
                }

                // Quantity stays 0 when there is no quantity column or its cell cannot be read;
                // TryParseInt leaves 0 on failure.
                var qty = 0;
                if (columns.TryGetValue(TradeColumn.Quantity, out var qtyCol))
                {
                    TryParseInt(worksheet.Cell(row, qtyCol), out qty);
                }

                var side = string.Empty;
                if (columns.TryGetValue(TradeColumn.Side, out var sideCol))
                {
                    // Side text is kept as written, trimmed but with its case unchanged; it is
                    // upper-cased only for the comparisons below.
                    side = worksheet.Cell(row, sideCol).GetString().Trim();
                }

                decimal? price = null;
                if (columns.TryGetValue(TradeColumn.Price, out var priceCol) && TryParseDecimal(worksheet.Cell(row, priceCol), out var parsedPrice))
                {
                    price = parsedPrice;
                }

                decimal? pnlPerShare = null;
                if (columns.TryGetValue(TradeColumn.PnlPerShare, out var pnlPerShareCol) && TryParseDecimal(worksheet.Cell(row, pnlPerShareCol), out var parsedPnlPerShare))
                {
                    pnlPerShare = parsedPnlPerShare;
                }

                decimal? pnlPercent = null;
                if (columns.TryGetValue(TradeColumn.PnlPercent, out var pnlPercentCol) && TryParsePercentage(worksheet.Cell(row, pnlPercentCol), out var parsedPnlPercent))
                {
                    pnlPercent = parsedPnlPercent;
                }

                decimal? entry = null;
                if (columns.TryGetValue(TradeColumn.EntryPrice, out var entryCol) && TryParseDecimal(worksheet.Cell(row, entryCol), out var parsedEntry))
                {
                    entry = parsedEntry;
                }

                decimal? exit = null;
                if (columns.TryGetValue(TradeColumn.ExitPrice, out var exitCol) && TryParseDecimal(worksheet.Cell(row, exitCol), out var parsedExit))
                {
                    exit = parsedExit;
                }

                // When there is no exit column, a plain fill price stands in as the exit price.
                if (exit is null && price is not null)
                {
                    exit = price;
                }

                // Entry is worked back from the fill price and the per-share PnL. A sell at 10
                // with 0.5 per share gives an entry of 9.5, and a buy or cover at 10 with 0.5
                // gives 10.5. Any other side value leaves entry null.
                if (entry is null && price is not null && pnlPerShare is not null)
                {
                    var sideValue = side.Trim().ToUpperInvariant();
                    if (sideValue is "S" or "SELL" or "SS" or "SHORT")
                    {
                        entry = price - pnlPerShare;
                    }
                    else if (sideValue is "B" or "BUY" or "BC" or "COVER")
                    {
                        entry = price + pnlPerShare;
                    }
                }

                // For example, 0.05 per share on a 10 entry gives 0.005. A zero or negative entry
                // leaves the percent null rather than dividing.
                if (pnlPercent is null && pnlPerShare is not null && entry is not null && entry.Value > 0)
                {
                    // BelsaLia "P&L %" is stored as decimal (0.005 = 0.5%).
                    pnlPercent = pnlPerShare / entry;
                }

                TimeSpan? hold = null;
                // A hold-time column wins. Without one, hold is exit time minus entry time when
                // both cells read as dates.
                if (columns.TryGetValue(TradeColumn.HoldTime, out var holdCol) && TryParseTimeSpan(worksheet.Cell(row, holdCol), out var parsedHold))
                {
                    hold = parsedHold;
                }
                else if (columns.TryGetValue(TradeColumn.EntryTime, out var entryTimeCol) &&
                         columns.TryGetValue(TradeColumn.ExitTime, out var exitTimeCol) &&
                         TryParseDate(worksheet.Cell(row, entryTimeCol), out var entryDateTime) &&
                         TryParseDate(worksheet.Cell(row, exitTimeCol), out var exitDateTime))
                {
                    var diff = exitDateTime - entryDateTime;
                    // A negative difference, exit before entry, leaves hold null.
                    if (diff.TotalSeconds >= 0)
                    {
                        hold = diff;
                    }
                }

                // Reasons and notes are looked up by sheet name and source row number; a missing
                // entry becomes an empty string.
                var trade = new TradeRecord
                {
                    TradeDate = tradeDateTime,
                    Symbol = symbol,
                    Side = side,
                    NetPnl = pnl,
                    PnlPercent = pnlPercent,
                    Quantity = qty,
                    EntryPrice = entry,
                    ExitPrice = exit,
                    HoldTime = hold,
                    SourceFile = filePath,
                    SourceSheetName = worksheet.Name,
                    SourceRowNumber = row,
                    EntryReason = _reasonService.GetReason(reasonMap, worksheet.Name, row) ?? string.Empty,
                    EntryNote = _reasonService.GetNote(noteMap, worksheet.Name, row) ?? string.Empty
                };

                parsedRows.Add(new ParsedTradeRow
                {
                    Trade = trade,
                    TradeNumber = tradeNumber
                });
            }

            // Merging runs per sheet, so trade numbers only group rows within the same worksheet.
            output.AddRange(MergeSplitTradeRowsIfNeeded(parsedRows));
        }

        // The two messages are exclusive: no usable sheet structure at all, or usable sheets that
        // gave no rows.
        if (!sawTradeLikeSheet)
        {
            errors.Add($"No trade-like worksheet structure detected in {filePath}.");
            return;
        }

        if (output.Count == initialCount)
        {
            errors.Add($"No trade rows found in {filePath}.");
        }
    }

    /// <summary>
    /// Pairs a parsed record with the trade number read from its row. The number is used only to
    /// group split rows and is null on every other layout.
    /// </summary>
    private sealed class ParsedTradeRow
    {
        public TradeRecord Trade { get; init; } = new();

        public int? TradeNumber { get; init; }
    }

    /// <summary>
    /// Picks the highest-scoring row among the first rows of the used range and returns it with its
    /// column map, which uses one-based column numbers. Returns row 0 and an empty map when no row
    /// recognizes any header.
    /// </summary>
    private static (int HeaderRow, Dictionary<TradeColumn, int> Columns) DetectHeaderRow(IXLWorksheet worksheet, int firstRow, int lastRow, int firstCol, int lastCol)
    {
        // The scan covers at most 31 rows, from firstRow through firstRow + 30, and fewer when the
        // sheet is shorter.
        var maxScan = Math.Min(lastRow, firstRow + 30);
        var bestRow = 0;
        var bestScore = 0;
        var bestColumns = new Dictionary<TradeColumn, int>();

        for (var row = firstRow; row <= maxScan; row++)
        {
            var rowColumns = new Dictionary<TradeColumn, int>();
            for (var col = firstCol; col <= lastCol; col++)
            {
                var raw = worksheet.Cell(row, col).GetString();
                if (string.IsNullOrWhiteSpace(raw))
                {
                    continue;
                }

                var normalized = NormalizeHeader(raw);
                // A header containing '%' whose letters reduce to pnl, pl or return maps to
                // PnlPercent, so "P&L %" is read as a percent column and not as PnL. Text that
                // matches no alias is marked unrecognized and ignored; TradeDate here is only a
                // placeholder.
                var (column, recognized) = raw.Contains('%') && normalized is "pnl" or "pl" or "return"
                    ? (TradeColumn.PnlPercent, true)
                    : HeaderAliases.TryGetValue(normalized, out var matchedColumn)
                        ? (matchedColumn, true)
                        : (TradeColumn.TradeDate, false);

                // When two cells map to the same kind, the leftmost one wins.
                if (recognized && !rowColumns.ContainsKey(column))
                {
                    rowColumns[column] = col;
                }
            }

            // Weight core trade detail columns heavily so a summary row (e.g. "Date | Trades | P&L")
            // can never outscore the real trade-detail header just by matching a generic alias
            // like "Date"/"Day"/"Trades" or "Summary".
            var score = rowColumns.Count;
            // For example, a header of Date, Time, Symbol, Side, P&L scores 5 + 2 + 1 + 2 + 2 =
            // 12, while "Date | Trades | P&L" recognizes only Date and P&L and scores 2 + 2 + 2 =
            // 6.
            if (rowColumns.ContainsKey(TradeColumn.TradeDate))
            {
                score += 2;
            }
            if (rowColumns.ContainsKey(TradeColumn.TradeTime))
            {
                score += 1;
            }
            if (rowColumns.ContainsKey(TradeColumn.Symbol))
            {
                score += 2;
            }
            if (rowColumns.ContainsKey(TradeColumn.Pnl))
            {
                score += 2;
            }

            // The comparison is strict, so on a tie the earlier row is kept.
            if (score > bestScore)
            {
                bestScore = score;
                bestRow = row;
                bestColumns = rowColumns;
            }
        }

        return (bestRow, bestColumns);
    }

    /// <summary>
    /// Passes when the header has a trade time, a hold time or a side, or has both entry and exit
    /// times. A lone entry or exit time column is not enough.
    /// </summary>
    private static bool HasTradeDetailColumns(IReadOnlyDictionary<TradeColumn, int> columns)
    {
        return columns.ContainsKey(TradeColumn.TradeTime) ||
               columns.ContainsKey(TradeColumn.HoldTime) ||
               columns.ContainsKey(TradeColumn.Side) ||
               (columns.ContainsKey(TradeColumn.EntryTime) && columns.ContainsKey(TradeColumn.ExitTime));
    }

    /// <summary>
    /// Lower-cases the text and drops everything but letters and digits, so "Realized P/L" becomes
    /// "realizedpl" and "P&amp;L" becomes "pl".
    /// </summary>
    private static string NormalizeHeader(string value)
    {
        return new string(value.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
    }

    /// <summary>
    /// Used for entry and exit times. It tries a typed DateTime first, then a number read as an OLE
    /// Automation date, and last text in the current culture and then in the invariant culture.
    /// FromOADate throws for serials outside its range, and the catch falls through to the text
    /// attempt.
    /// </summary>
    private static bool TryParseDate(IXLCell cell, out DateTime value)
    {
        if (cell.TryGetValue<DateTime>(out value))
        {
            return true;
        }

        if (cell.TryGetValue<double>(out var serial))
        {
            try
            {
                value = DateTime.FromOADate(serial);
                return true;
            }
            catch
            {
                // continue
            }
        }

        var raw = cell.GetString().Trim();
        if (DateTime.TryParse(raw, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out value))
        {
            return true;
        }

        return DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out value);
    }

    /// <summary>
    /// Stricter than TryParseDate: a number counts only above 30000, so small integers such as
    /// trade numbers are not read as dates. Both the serial route and the text route then reject
    /// years outside the accepted range.
    /// </summary>
    private static bool TryParseTradeDate(IXLCell cell, out DateTime value)
    {
        value = default;

        if (cell.TryGetValue<double>(out var serial) && serial > 30000)
        {
            try
            {
                value = DateTime.FromOADate(serial);
                var year = value.Year;
                return year >= 1990 && year <= 2100;
            }
            catch
            {
                // An out-of-range serial is not retried as text; the cell simply does not count as
                // a date.
                return false;
            }
        }

        var raw = cell.GetString().Trim();
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        if (DateTime.TryParse(raw, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out value) ||
            DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out value))
        {
            var year = value.Year;
            return year >= 1990 && year <= 2100;
        }

        return false;
    }

    /// <summary>
    /// Tries a typed TimeSpan, then the time part of a DateTime, then a number between 0 and 1 as a
    /// fraction of a day, so 0.5 gives 12:00. Text last goes through TimeSpan and then DateTime
    /// parsing in the current culture.
    /// </summary>
    private static bool TryParseTimeOfDay(IXLCell cell, out TimeSpan value)
    {
        value = default;
        if (cell.TryGetValue<TimeSpan>(out value))
        {
            return true;
        }

        if (cell.TryGetValue<DateTime>(out var dateTime))
        {
            value = dateTime.TimeOfDay;
            return true;
        }

        if (cell.TryGetValue<double>(out var serial) && serial >= 0 && serial < 1)
        {
            value = TimeSpan.FromDays(serial);
            return true;
        }

        var raw = cell.GetString().Trim();
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        if (TimeSpan.TryParse(raw, out value))
        {
            return true;
        }

        if (DateTime.TryParse(raw, out dateTime))
        {
            value = dateTime.TimeOfDay;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Number cells read directly. Text has '$', '%' and parentheses stripped, and text fully
    /// wrapped in parentheses is negated. For example, "($1,234.50)" on a machine whose decimal
    /// separator is '.' reads as -1234.50. A percent sign is only removed, so "5%" gives 5, not
    /// 0.05.
    /// </summary>
    private static bool TryParseDecimal(IXLCell cell, out decimal value)
    {
        // Only number cells take the numeric branches: ClosedXML would read text in the machine's
        // culture, where "25.00" is 2500 under de-DE; the text branch below handles text.
        if (cell.DataType == XLDataType.Number && cell.TryGetValue<decimal>(out value))
        {
            return true;
        }

        if (cell.DataType == XLDataType.Number && cell.TryGetValue<double>(out var number))
        {
            value = Convert.ToDecimal(number);
            return true;
        }

        var raw = cell.GetString().Trim();
        if (string.IsNullOrWhiteSpace(raw))
        {
            value = 0;
            return false;
        }

        var negativeByParenthesis = raw.StartsWith('(') && raw.EndsWith(')');
        raw = raw.Replace("$", string.Empty)
                 .Replace("%", string.Empty)
                 .Replace("(", string.Empty)
                 .Replace(")", string.Empty)
                 .Trim();

        // When the culture picked by TextNumberCulture fails, invariant parsing gets a second try.
        if (decimal.TryParse(raw, NumberStyles.Any, TextNumberCulture(raw), out value) ||
            decimal.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out value))
        {
            if (negativeByParenthesis)
            {
                value *= -1;
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Text holding this machine's decimal separator is read in its culture first, e.g. "12,50"
    /// under de-DE; other text is read invariant, where "," groups thousands, e.g. "1,234" or
    /// "25.00".
    /// </summary>
    private static CultureInfo TextNumberCulture(string raw)
        => raw.Contains(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator) ? CultureInfo.CurrentCulture : CultureInfo.InvariantCulture;

    /// <summary>
    /// Percents come back as ratios. A number cell formatted with '%' is already a ratio and is
    /// kept as is, so 5% stored as 0.05 stays 0.05. An unformatted number is divided by 100, so 5
    /// becomes 0.05.
    /// </summary>
    private static bool TryParsePercentage(IXLCell cell, out decimal value)
    {
        // Only number cells take the numeric branches: ClosedXML already reads the text "5%" as
        // 0.05, which the text branch below handles.
        if (cell.DataType == XLDataType.Number && cell.TryGetValue<decimal>(out var number))
        {
            var numberFormat = cell.Style.NumberFormat.Format ?? string.Empty;
            value = numberFormat.Contains('%') ? number : number / 100m;
            return true;
        }

        if (cell.DataType == XLDataType.Number && cell.TryGetValue<double>(out var doubleValue))
        {
            var numberFromDouble = Convert.ToDecimal(doubleValue);
            var numberFormat = cell.Style.NumberFormat.Format ?? string.Empty;
            value = numberFormat.Contains('%') ? numberFromDouble : numberFromDouble / 100m;
            return true;
        }

        var raw = cell.GetString().Trim();
        if (string.IsNullOrWhiteSpace(raw))
        {
            value = 0;
            return false;
        }

        // For text, "(2.5%)" loses its parentheses and sign, is read as 2.5, is negated to -2.5
        // and is then divided below to give -0.025.
        var negativeByParenthesis = raw.StartsWith('(') && raw.EndsWith(')');
        raw = raw.Replace("%", string.Empty)
                 .Replace("(", string.Empty)
                 .Replace(")", string.Empty)
                 .Trim();

        if (decimal.TryParse(raw, NumberStyles.Any, TextNumberCulture(raw), out value) ||
            decimal.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out value))
        {
            if (negativeByParenthesis)
            {
                value *= -1;
            }

            // Ratio Calculator P&L % is stored as ratio; UI displays as percent.
            value = value / 100m;
            return true;
        }

        value = 0;
        return false;
    }

    /// <summary>
    /// A number that is not a whole integer is rounded with Math.Round's default to-even rule, so
    /// 2.5 gives 2. A value beyond int range makes Convert.ToInt32 throw, and ParseFiles reports
    /// that as a failed file.
    /// </summary>
    private static bool TryParseInt(IXLCell cell, out int value)
    {
        if (cell.TryGetValue<int>(out value))
        {
            return true;
        }

        if (cell.TryGetValue<double>(out var number))
        {
            value = Convert.ToInt32(Math.Round(number));
            return true;
        }

        return int.TryParse(cell.GetString().Trim(), out value);
    }

    /// <summary>
    /// A number is read as a count of days, so 0.25 becomes six hours. FromDays throws when the
    /// result does not fit a TimeSpan, and the catch moves on to the text attempts. Text is
    /// lower-cased first so the unit match below ignores case.
    /// </summary>
    private static bool TryParseTimeSpan(IXLCell cell, out TimeSpan value)
    {
        if (cell.TryGetValue<TimeSpan>(out value))
        {
            return true;
        }

        if (cell.TryGetValue<double>(out var serial))
        {
            try
            {
                value = TimeSpan.FromDays(serial);
                return true;
            }
            catch
            {
                // continue
            }
        }

        var raw = cell.GetString().Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(raw))
        {
            value = default;
            return false;
        }

        if (TimeSpan.TryParse(raw, out value))
        {
            return true;
        }

        // Each number counts in the unit after it, so "1 min 30 sec" is 90 seconds, "5 min" 300.
        var parts = System.Text.RegularExpressions.Regex.Matches(raw, @"(\d+(?:\.\d+)?)\s*(min|sec)");
        if (parts.Count > 0)
        {
            value = TimeSpan.FromSeconds(parts.Sum(m => double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) * (m.Groups[2].Value == "min" ? 60 : 1)));
            return true;
        }

        return false;
    }

    /// <summary>
    /// Each alias is stored under its normalized form, the same form NormalizeHeader gives sheet
    /// headers, so spacing and punctuation variants such as "buy/sell" and "buy sell" share one
    /// key. A later Add with the same key would overwrite an earlier one.
    /// </summary>
    private static Dictionary<string, TradeColumn> BuildHeaderAliases()
    {
        var map = new Dictionary<string, TradeColumn>(StringComparer.OrdinalIgnoreCase);

        void Add(TradeColumn column, params string[] aliases)
        {
            foreach (var alias in aliases)
            {
                var key = NormalizeHeader(alias);
                map[key] = column;
            }
        }

        Add(TradeColumn.TradeDate, "date", "trade date", "close date", "exit date", "filled", "day", "datetime");
        Add(TradeColumn.TradeTime, "time", "trade time", "execution time");
        Add(TradeColumn.Symbol, "symbol", "sym", "ticker", "stock", "instrument", "underlying");
        Add(TradeColumn.Side, "side", "action", "buy/sell", "buy sell");
        Add(TradeColumn.Price, "price", "fill price", "avg price", "average price", "avg exe prc", "trade price");
        Add(TradeColumn.PnlPerShare, "pnl/share", "p&l/share", "pl/share", "pnl per share", "p&l per share", "pl per share");
        Add(TradeColumn.EntryPrice, "entry price", "avg entry", "average entry", "buy price", "open price", "price in");
        Add(TradeColumn.ExitPrice, "exit price", "avg exit", "average exit", "sell price", "close price", "price out");
        Add(TradeColumn.Pnl, "pnl", "p&l", "net", "profit", "profit/loss", "realized p/l", "realized pnl", "net pnl", "total pnl", "total p&l", "total p/l", "trade pnl");
        // "return %" normalizes to "return", so a bare "Return" header also maps to PnlPercent.
        Add(TradeColumn.PnlPercent, "p&l percent", "pnl percent", "p&l percentage", "pnl percentage", "return %", "return percent");
        Add(TradeColumn.Quantity, "qty", "quantity", "shares", "size");
        Add(TradeColumn.HoldTime, "hold", "hold time", "duration", "time in trade");
        Add(TradeColumn.EntryTime, "entry", "entry time", "open time");
        Add(TradeColumn.ExitTime, "exit", "exit time", "close time");

        return map;
    }

    /// <summary>
    /// True only when all nine listed columns were found in the header. This is the one layout
    /// whose date column may hold trade numbers.
    /// </summary>
    private static bool IsTradeVideoCutterTradeSheet(IReadOnlyDictionary<TradeColumn, int> columns)
    {
        return columns.ContainsKey(TradeColumn.TradeDate) &&
               columns.ContainsKey(TradeColumn.TradeTime) &&
               columns.ContainsKey(TradeColumn.HoldTime) &&
               columns.ContainsKey(TradeColumn.Symbol) &&
               columns.ContainsKey(TradeColumn.Side) &&
               columns.ContainsKey(TradeColumn.Price) &&
               columns.ContainsKey(TradeColumn.PnlPerShare) &&
               columns.ContainsKey(TradeColumn.Pnl) &&
               columns.ContainsKey(TradeColumn.Quantity);
    }

    /// <summary>
    /// Merging happens only when some symbol and trade-number pair appears on more than one row.
    /// Otherwise every row stays its own trade. Either way the result is ordered by trade date and
    /// then by source row.
    /// </summary>
    private static IReadOnlyList<TradeRecord> MergeSplitTradeRowsIfNeeded(IReadOnlyList<ParsedTradeRow> rows)
    {
        if (rows.Count == 0)
        {
            return Array.Empty<TradeRecord>();
        }

        var hasGroupedNumbers = rows
            .Where(x => x.TradeNumber.HasValue)
            .GroupBy(x => $"{x.Trade.Symbol}|{x.TradeNumber.Value}", StringComparer.OrdinalIgnoreCase)
            .Any(g => g.Count() > 1);

        if (!hasGroupedNumbers)
        {
            // One execution row is one trade. Do NOT merge different trades that happen to share the
            // same date (and hold-time minute), or summaries will undercount trades/W-L inflation.
            return rows.Select(x => x.Trade).OrderBy(x => x.TradeDate).ThenBy(x => x.SourceRowNumber).ToList();
        }

        var merged = new List<TradeRecord>();
        // Rows without a number get a fresh random key, so each forms a group of one and is never
        // merged with another row.
        foreach (var group in rows.GroupBy(
                     x => x.TradeNumber is null
                         ? Guid.NewGuid().ToString("N")
                         : $"{x.Trade.Symbol}|{x.TradeNumber.Value}",
                     StringComparer.OrdinalIgnoreCase))
        {
            var groupedRows = group.ToList();
            // A group whose first row has no number is one of those single random-key groups. A
            // number that appears only once also passes through unchanged.
            if (groupedRows.First().TradeNumber is null || groupedRows.Count == 1)
            {
                merged.Add(groupedRows[0].Trade);
                continue;
            }

            merged.Add(ToMergedTradeRecord(groupedRows));
        }

        return merged.OrderBy(x => x.TradeDate).ThenBy(x => x.SourceRowNumber).ToList();
    }

    /// <summary>
    /// Builds one trade from the legs of a split trade. The date and side come from the last leg in
    /// time order; the symbol and source location come from the first; the reason and note are the
    /// first non-blank ones found in that order.
    /// </summary>
    private static TradeRecord ToMergedTradeRecord(IReadOnlyList<ParsedTradeRow> rows)
    {
        var ordered = rows.OrderBy(x => x.Trade.TradeDate).ThenBy(x => x.Trade.SourceRowNumber).ToList();
        var first = ordered[0].Trade;
        var last = ordered[^1].Trade;
        // Quantity is the sum of absolute leg quantities, so a sell leg of -100 adds 100.
        var totalQty = ordered.Sum(x => Math.Abs(x.Trade.Quantity));

        decimal? WeightedAverage(IReadOnlyList<ParsedTradeRow> list, Func<TradeRecord, decimal?> selector)
        {
            var values = list
                .Select(x => new { Value = selector(x.Trade), Weight = Math.Abs(x.Trade.Quantity) })
                .Where(x => x.Value is not null)
                .ToList();

            if (values.Count == 0)
            {
                return null;
            }

            var weightSum = values.Sum(x => x.Weight);
            if (weightSum <= 0)
            {
                // When every leg with a value has zero quantity, the values count alike, e.g.
                // entries 10 and 12 with no quantity average to 11.
                return values.Average(x => x.Value!.Value);
            }

            // Weights are absolute quantities. Entries of 10 on 100 shares and 12 on 300 shares
            // give (1000 + 3600) / 400 = 11.5.
            return values.Sum(x => x.Value!.Value * x.Weight) / weightSum;
        }

        var avgEntry = WeightedAverage(ordered, x => x.EntryPrice);
        var avgExit = WeightedAverage(ordered, x => x.ExitPrice);
        var totalNet = ordered.Sum(x => x.Trade.NetPnl);
        // With the legs above and a total net of 46, the percent is 46 / (11.5 × 400) = 0.01.
        // Without a positive average entry and quantity, it falls back to the quantity-weighted
        // average of the legs' own percents.
        var pnlPercent = avgEntry is not null && avgEntry.Value > 0 && totalQty > 0
            ? totalNet / (avgEntry.Value * totalQty)
            : WeightedAverage(ordered, x => x.PnlPercent);
        // The longest leg hold is used. When no leg has a hold, or the longest is zero, HoldTime
        // ends up null.
        var maxHold = ordered.Select(x => x.Trade.HoldTime).Where(x => x.HasValue).Select(x => x!.Value).DefaultIfEmpty(TimeSpan.Zero).Max();

        return new TradeRecord
        {
            TradeDate = last.TradeDate,
            Symbol = first.Symbol,
            Side = last.Side,
            NetPnl = totalNet,
            PnlPercent = pnlPercent,
            Quantity = totalQty,
            EntryPrice = avgEntry,
            ExitPrice = avgExit,
            HoldTime = maxHold == TimeSpan.Zero ? null : maxHold,
            SourceFile = first.SourceFile,
            SourceSheetName = first.SourceSheetName,
            SourceRowNumber = first.SourceRowNumber,
            EntryReason = ordered.Select(x => x.Trade.EntryReason).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? string.Empty,
            EntryNote = ordered.Select(x => x.Trade.EntryNote).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? string.Empty
        };
    }

    /// <summary>
    /// The full path is searched with the file name appended, and a match takes the earliest
    /// position in that text, so a date in a folder name can win over one in the file name.
    /// Patterns are tried in order, and the first that forms a valid calendar date is used.
    /// </summary>
    private static bool TryExtractDateFromPath(string path, out DateTime date)
    {
        date = default;

        var fileName = Path.GetFileNameWithoutExtension(path);
        var combined = $"{path} {fileName}";

        // Handle common filename suffixes like: "8-4-2026", "2026-04-08", "04_08_2026", etc.
        var patterns = new[]
        {
            @"(?<!\d)(\d{1,2})[-_](\d{1,2})[-_](\d{4})(?!\d)",
            @"(?<!\d)(\d{1,2})[-_](\d{1,2})[-_](\d{2})(?!\d)",
            @"(?<!\d)(\d{4})[-_](\d{1,2})[-_](\d{1,2})(?!\d)"
        };

        foreach (var pattern in patterns)
        {
            var match = System.Text.RegularExpressions.Regex.Match(combined, pattern);
            if (!match.Success)
            {
                continue;
            }

            try
            {
                // Only the year-first pattern starts with a four-digit group, so its prefix tells
                // which group order to read.
                if (pattern.StartsWith(@"(?<!\d)(\d{4})"))
                {
                    var year = int.Parse(match.Groups[1].Value);
                    var month = int.Parse(match.Groups[2].Value);
                    var day = int.Parse(match.Groups[3].Value);
                    date = new DateTime(year, month, day);
                    return true;
                }

                var first = int.Parse(match.Groups[1].Value);
                var second = int.Parse(match.Groups[2].Value);
                var yearText = match.Groups[3].Value;
                var parsedYear = int.Parse(yearText);
                // A two-digit year gets 2000 added.
                if (parsedYear < 100)
                {
                    parsedYear += 2000;
                }

                // Assume M-D-YYYY (US trading logs) if it's a plausible month/day.
                date = new DateTime(parsedYear, first, second);
                return true;
            }
            catch
            {
                // continue
            }
        }

        return false;
    }

    /// <summary>
    /// The kinds of column a header cell can map to. DetectHeaderRow returns each kind found
    /// together with its one-based column number.
    /// </summary>
    private enum TradeColumn
    {
        TradeDate,
        TradeTime,
        Symbol,
        Side,
        Price,
        PnlPerShare,
        EntryPrice,
        ExitPrice,
        Pnl,
        PnlPercent,
        Quantity,
        HoldTime,
        EntryTime,
        ExitTime
    }

    /// <summary>
    /// Built once by BuildHeaderAliases. DetectHeaderRow looks up normalized header text here.
    /// </summary>
    private static readonly Dictionary<string, TradeColumn> HeaderAliases = BuildHeaderAliases();
}
