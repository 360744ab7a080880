/*
 * Turns pasted text or a trade statement file into TradeEvent records plus a list of warnings.
 * Text is normalized and split into rows by a delimiter found on the first line (tab, comma or
 * semicolon), or else by runs of two or more spaces. The first row counts as a header when a cell
 * names a known column and no cell reads as a time; otherwise column positions are guessed from
 * that row's shape. Each column role is found through the Known*Headers lists, and the result
 * picks execution mode (one event per row) or summary mode (an open and a close event per row).
 * Workbooks are turned sheet by sheet into tab-delimited text, sent through the same Parse path,
 * and the best sheet's result is kept.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using Microsoft.VisualBasic.FileIO;
using TradeVideoCutter.Core.Models;

namespace TradeVideoCutter.Core.Services
{
    /// <summary>
    /// Every field is static readonly and no call keeps state between calls, so one instance can
    /// serve any number of parses.
    /// </summary>
    public sealed class PasteParser
    {
        /// <summary>
        /// Header cells and these names are both passed through Normalize (lowercase, trimmed,
        /// single spaces) before comparison. FindBestIndex tries exact matches in list order before
        /// any substring match, so order in each list sets priority.
        /// </summary>
        private static readonly string[] KnownTimeHeaders =
        {
            "time", "timestamp", "fill time", "exec time", "execution time", "trade time", "filled time",
            "executed time", "transaction time", "date/time", "datetime", "execution datetime"
        };

        private static readonly string[] KnownSymbolHeaders =
        {
            "sym", "symbol", "ticker", "underlying", "stock", "security", "instrument"
        };

        /// <summary>
        /// Short names such as "type" and "bs" also match by substring in FindBestIndex and
        /// LooksLikeHeaderToken, so a header like "Order Type" can land in the side role.
        /// </summary>
        private static readonly string[] KnownSideHeaders =
        {
            "side", "action", "type", "b/s", "bs", "buy/sell", "transaction type", "position effect", "trade action", "trade type"
        };

        private static readonly string[] KnownQtyHeaders =
        {
            "qty", "quantity", "shares", "share quantity", "filled", "filled qty", "fill quantity", "executed quantity", "size", "volume"
        };

        /// <summary>
        /// "filled price" comes before "price", so an exact "Filled Price" column wins over a plain
        /// "Price" column. "cost" is why LooksLikeHeaderRow also checks for times: a ticker cell
        /// "COST" would otherwise make a data row look like a header.
        /// </summary>
        private static readonly string[] KnownPriceHeaders =
        {
            "filled price", "avg exe prc", "price", "avg price", "fill price", "execution price", "average price", "avg fill price", "cost", "trade price"
        };

        /// <summary>
        /// "entry date" and "exit date" also appear in the open and close date lists, so one column
        /// can fill both the date role and an open or close role.
        /// </summary>
        private static readonly string[] KnownDateHeaders =
        {
            "date", "trade date", "day", "execution date", "exec date", "fill date", "transaction date", "entry date", "exit date"
        };

        private static readonly string[] KnownPnlHeaders =
        {
            "p&l", "pnl", "profit", "total p&l", "total pnl", "realized p&l", "realized pnl", "net p&l", "net pnl", "gain/loss"
        };

        private static readonly string[] KnownStatusHeaders =
        {
            "execute status", "status", "order status", "ord status", "fill status"
        };

        private static readonly string[] KnownDirectionHeaders =
        {
            "direction", "long/short", "position", "l/s", "trade direction"
        };

        /// <summary>
        /// Open and close columns only matter in summary mode; with a symbol column, they decide
        /// whether Parse switches to it.
        /// </summary>
        private static readonly string[] KnownOpenDateHeaders =
        {
            "open date", "opened date", "entry date", "entry day", "open day"
        };

        private static readonly string[] KnownOpenTimeHeaders =
        {
            "open time", "opened time", "entry time", "open timestamp", "entry timestamp"
        };

        private static readonly string[] KnownOpenDateTimeHeaders =
        {
            "open datetime", "opened datetime", "entry datetime", "open date/time", "entry date/time"
        };

        private static readonly string[] KnownCloseDateHeaders =
        {
            "close date", "closed date", "exit date", "close day", "exit day"
        };

        private static readonly string[] KnownCloseTimeHeaders =
        {
            "close time", "closed time", "exit time", "close timestamp", "exit timestamp"
        };

        private static readonly string[] KnownCloseDateTimeHeaders =
        {
            "close datetime", "closed datetime", "exit datetime", "close date/time", "exit date/time"
        };

        private static readonly string[] KnownOpenPriceHeaders =
        {
            "open price", "entry price", "avg entry price", "average entry price"
        };

        private static readonly string[] KnownClosePriceHeaders =
        {
            "close price", "exit price", "avg exit price", "average exit price"
        };

        /// <summary>
        /// Used only when no delimiter is found, to split fixed-width or space-aligned pasted text
        /// into cells.
        /// </summary>
        private static readonly Regex MultiSpaceRegex = new(@"\s{2,}", RegexOptions.Compiled);
        /// <summary>
        /// Matched against an upper-cased cell: a letter or "$", up to nine more letters or digits,
        /// and an optional "." or "-" suffix, so "brk.b" gives "BRK.B". A number such as "100"
        /// never matches because it cannot start the symbol.
        /// </summary>
        private static readonly Regex SymbolRegex = new(@"\b[$A-Z][A-Z0-9]{0,9}(?:[\.-][A-Z0-9]{1,6})?\b", RegexOptions.Compiled);
        /// <summary>
        /// Rewrites a trailing compact offset such as "-0500" to "-05:00" so
        /// DateTimeOffset.TryParse accepts it.
        /// </summary>
        private static readonly Regex CompactUtcOffsetRegex = new(@"(?<hours>[+-]\d{2})(?<minutes>\d{2})$", RegexOptions.Compiled);
        /// <summary>
        /// Looks for "Z" or a signed four-digit offset, with or without a colon, at the end of the
        /// time part only.
        /// </summary>
        private static readonly Regex ExplicitUtcOffsetRegex = new(@"(?:Z|[+-]\d{2}:?\d{2})$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// The date group takes year-first forms, forms ending in a two- or four-digit year, or
        /// eight bare digits; an optional "T" or whitespace separates the rest, which goes to the
        /// time group. Field order within the date is left to TimeParsing.TryParseDateToken.
        /// </summary>
        private static readonly Regex DatePrefixRegex = new(@"^(?<date>\d{4}[-/]\d{1,2}[-/]\d{1,2}|\d{1,2}[-/]\d{1,2}[-/]\d{2,4}|\d{8})(?:(?:T|\s+)(?<time>.+))?$", RegexOptions.Compiled);
        /// <summary>
        /// Noon is used when a row has a date but no readable time; each parse that uses it adds
        /// one warning.
        /// </summary>
        private static readonly TimeSpan DefaultTimeWhenMissing = new(12, 0, 0);

        /// <summary>
        /// Parses a trade statement file (CSV, TSV, TXT, or Excel) and extracts trade events.
        /// </summary>
        /// <param name="path">Path to the trade statement file.</param>
        /// <returns>A ParseResult containing extracted trade events and any warnings.</returns>
        /// <exception cref="FileNotFoundException">Thrown when file does not exist.</exception>
        /// <exception cref="NotSupportedException">Thrown when file is not CSV, TSV, TXT, or Excel format.</exception>
        public ParseResult ParseFile(string path)
        {
            // A blank path and a missing file both throw FileNotFoundException.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                throw new FileNotFoundException("Trade import file was not found.", path);
            }

            // Lower-casing lets ".CSV" or ".Xlsx" through; any other extension, including none,
            // throws NotSupportedException.
            string extension = Path.GetExtension(path).ToLowerInvariant();
            if (extension is ".csv" or ".tsv" or ".txt")
            {
                // The three text extensions share one path; the delimiter is detected from the
                // content, not from the extension.
                return Parse(File.ReadAllText(path));
            }

            if (extension == ".xlsx")
            {
                return ParseWorkbook(path);
            }

            throw new NotSupportedException("Trade imports must be CSV, TSV, TXT, or XLSX files.");
        }

        /// <summary>
        /// Parses raw delimited text (CSV/TSV) to extract trade execution and summary rows.
        /// </summary>
        /// <param name="raw">Raw text content to parse.</param>
        /// <returns>A ParseResult with parsed events and validation warnings.</returns>
        public ParseResult Parse(string raw)
        {
            // NormalizeRaw strips a byte-order mark and turns CRLF and lone CR into "\n", which
            // every later split on '\n' relies on.
            raw = NormalizeRaw(raw);
            var warnings = new List<string>();
            var rows = TokenizeRows(raw, warnings);
            // This message is also what an empty file or a blank sheet yields, since both come
            // through here.
            if (rows.Count == 0)
            {
                return new ParseResult(Array.Empty<TradeEvent>(), new[] { "Clipboard is empty." });
            }

            string[] first = rows[0];
            bool headerLike = LooksLikeHeaderRow(first);
            var columnMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            int startRow = 0;

            // Blank header cells get no entry. With a repeated header name, the later column
            // overwrites the earlier, so the rightmost one wins.
            if (headerLike)
            {
                for (int i = 0; i < first.Length; i++)
                {
                    string key = Normalize(first[i]);
                    if (!string.IsNullOrWhiteSpace(key))
                    {
                        columnMap[key] = i;
                    }
                }

                startRow = 1;
            }
            else
            {
                // startRow stays 0, so the first row is parsed as data too.
                columnMap = InferColumnMapWithoutHeader(first);
            }

            // A column can serve several roles. For example, an "Open Time" header has no exact
            // time match, but the substring pass finds "time" in it, so it fills both timeIdx and
            // openTimeIdx.
            int? timeIdx = FindBestIndex(columnMap, KnownTimeHeaders);
            int? symIdx = FindBestIndex(columnMap, KnownSymbolHeaders);
            int? sideIdx = FindBestIndex(columnMap, KnownSideHeaders);
            int? qtyIdx = FindBestIndex(columnMap, KnownQtyHeaders);
            int? priceIdx = FindBestIndex(columnMap, KnownPriceHeaders);
            int? dateIdx = FindBestIndex(columnMap, KnownDateHeaders);
            int? pnlIdx = FindBestIndex(columnMap, KnownPnlHeaders);
            int? statusIdx = FindBestIndex(columnMap, KnownStatusHeaders);
            int? directionIdx = FindBestIndex(columnMap, KnownDirectionHeaders);
            int? openDateIdx = FindBestIndex(columnMap, KnownOpenDateHeaders);
            int? openTimeIdx = FindBestIndex(columnMap, KnownOpenTimeHeaders);
            int? openDateTimeIdx = FindBestIndex(columnMap, KnownOpenDateTimeHeaders);
            int? closeDateIdx = FindBestIndex(columnMap, KnownCloseDateHeaders);
            int? closeTimeIdx = FindBestIndex(columnMap, KnownCloseTimeHeaders);
            int? closeDateTimeIdx = FindBestIndex(columnMap, KnownCloseDateTimeHeaders);
            int? openPriceIdx = FindBestIndex(columnMap, KnownOpenPriceHeaders);
            int? closePriceIdx = FindBestIndex(columnMap, KnownClosePriceHeaders);

            // Summary mode needs a symbol, some open column and some close column, plus a real
            // header or a combined date-time column. InferColumnMapWithoutHeader produces no open
            // or close keys, so headerless input always takes execution mode.
            bool summaryMode = symIdx.HasValue &&
                               (openTimeIdx.HasValue || openDateTimeIdx.HasValue || openDateIdx.HasValue) &&
                               (closeTimeIdx.HasValue || closeDateTimeIdx.HasValue || closeDateIdx.HasValue) &&
                               (headerLike || openDateTimeIdx.HasValue || closeDateTimeIdx.HasValue);
            var events = summaryMode
                ? ParseSummaryRows(rows, startRow, headerLike, columnMap, symIdx, qtyIdx, pnlIdx, directionIdx, sideIdx, statusIdx,
                    openDateIdx, openTimeIdx, openDateTimeIdx, closeDateIdx, closeTimeIdx, closeDateTimeIdx,
                    openPriceIdx, closePriceIdx, warnings)
                : ParseExecutionRows(rows, startRow, headerLike, columnMap, timeIdx, symIdx, sideIdx, qtyIdx, priceIdx, dateIdx, pnlIdx, statusIdx, directionIdx, warnings);

            // The warning is added on top of any per-row skip warnings, so the caller sees both
            // the reason and the result.
            if (events.Count == 0)
            {
                warnings.Add("No usable trade rows were parsed. Make sure your paste or CSV includes at least a trade time and symbol.");
            }

            return new ParseResult(events, warnings);
        }

        private ParseResult ParseWorkbook(string path)
        {
            // FileShare.ReadWrite | Delete lets the workbook be read while another process holds
            // it open for writing.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var workbook = new XLWorkbook(stream);

            ParseResult? bestResult = null;
            foreach (IXLWorksheet? worksheet in workbook.Worksheets)
            {
                string delimited = WorksheetToDelimitedText(worksheet);
                // Only sheets with no used cells are skipped. Any sheet with content sets
                // bestResult even with zero events, so the message on the last line appears only
                // when every sheet is empty.
                if (string.IsNullOrWhiteSpace(delimited))
                {
                    continue;
                }

                ParseResult parsed = Parse(delimited);
                // More events wins, and a tie goes to fewer warnings; a full tie keeps the earlier
                // sheet. Example: sheet one gives 10 events and 3 warnings, sheet two gives 10 and
                // 1, so sheet two is kept.
                if (bestResult == null ||
                    parsed.Events.Count > bestResult.Events.Count ||
                    (parsed.Events.Count == bestResult.Events.Count && parsed.Warnings.Count < bestResult.Warnings.Count))
                {
                    bestResult = parsed;
                }
            }

            return bestResult ?? new ParseResult(Array.Empty<TradeEvent>(), new[] { "The Excel workbook does not contain a usable trade table." });
        }

        private static string WorksheetToDelimitedText(IXLWorksheet worksheet)
        {
            // RangeUsed returns null for a sheet with no content; an empty string makes
            // ParseWorkbook skip it.
            IXLRange? range = worksheet.RangeUsed();
            if (range == null)
            {
                return string.Empty;
            }

            var builder = new StringBuilder();
            // Rows are joined by newlines and cells by tabs. With two or more columns every line
            // holds a tab, so DetectDelimiter picks tab for the sheet.
            for (int row = range.RangeAddress.FirstAddress.RowNumber; row <= range.RangeAddress.LastAddress.RowNumber; row++)
            {
                if (row > range.RangeAddress.FirstAddress.RowNumber)
                {
                    builder.AppendLine();
                }

                for (int col = range.RangeAddress.FirstAddress.ColumnNumber; col <= range.RangeAddress.LastAddress.ColumnNumber; col++)
                {
                    if (col > range.RangeAddress.FirstAddress.ColumnNumber)
                    {
                        builder.Append('\t');
                    }

                    // Empty cells still get their tab, so values stay in the column position their
                    // header gave them.
                    string cellText = GetWorkbookCellText(worksheet.Cell(row, col));
                    builder.Append(EscapeDelimitedValue(cellText));
                }
            }

            return builder.ToString();
        }

        private static string GetWorkbookCellText(IXLCell cell)
        {
            if (cell.IsEmpty())
            {
                return string.Empty;
            }

            string value;
            switch (cell.DataType)
            {
                case XLDataType.DateTime:
                    // Dates and durations are written in invariant round-trip and constant formats
                    // so they parse regardless of the cell's display format; a date with no time
                    // of day is written as the date alone, so the row's time column is read.
                    DateTime dateTime = cell.GetDateTime();
                    value = dateTime.ToString(dateTime.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "O", CultureInfo.InvariantCulture);
                    break;
                case XLDataType.TimeSpan:
                    // The constant "c" format writes a duration under one day as, for example,
                    // 09:31:05.
                    value = cell.GetTimeSpan().ToString("c", CultureInfo.InvariantCulture);
                    break;
                default:
                    // Other types use the cell's display formatting with invariant culture, so
                    // currency signs, thousands separators or percent signs may reach
                    // ParseDecimalToken, which strips them.
                    value = cell.GetFormattedString(CultureInfo.InvariantCulture);
                    break;
            }

            return value;
        }

        private static string EscapeDelimitedValue(string value)
        {
            // Only values holding a tab, a line break or a quote are quoted. Inner quotes are
            // doubled, so 5" becomes "5""", which TextFieldParser reads back as one field.
            if (value.IndexOfAny(new[] { '\t', '\r', '\n', '"' }) < 0)
            {
                return value;
            }

            return '"' + value.Replace("\"", "\"\"") + '"';
        }

        /// <summary>
        /// Builds one event per row. In order, it resolves the symbol, then the time of day, then
        /// the quantity, price, P&amp;L and side.
        /// </summary>
        private static List<TradeEvent> ParseExecutionRows(
            IReadOnlyList<string[]> rows,
            int startRow,
            bool headerLike,
            IReadOnlyDictionary<string, int> columnMap,
            int? timeIdx,
            int? symIdx,
            int? sideIdx,
            int? qtyIdx,
            int? priceIdx,
            int? dateIdx,
            int? pnlIdx,
            int? statusIdx,
            int? directionIdx,
            List<string> warnings)
        {
            var events = new List<TradeEvent>();
            int nonFilledRows = 0;
            bool warnedDefaultTime = false;

            for (int r = startRow; r < rows.Count; r++)
            {
                string[] cells = rows[r];
                // Here a cancelled or rejected row is only counted and is still parsed;
                // ParseSummaryRows skips such rows.
                if (IsNonExecutedRow(cells, statusIdx))
                {
                    nonFilledRows++;
                }

                string? timeToken = null;
                string? symbolToken = null;
                DateTime? date = null;

                // Mapped columns are more deterministic for headered CSV exports.
                if (headerLike && timeIdx.HasValue && symIdx.HasValue)
                {
                    // The time cell may hold a full date-time. Its date part is split off, and the
                    // token is replaced by TimeSpan.ToString(), such as "09:31:05", which
                    // ResolveTimeOfDay reads again later.
                    timeToken = SafeGet(cells, timeIdx.Value);
                    symbolToken = SafeGet(cells, symIdx.Value);

                    if (TryParseDateAndTime(timeToken, out DateTime? parsedTimeDate, out TimeSpan? parsedTime))
                    {
                        if (parsedTimeDate != null)
                        {
                            date = parsedTimeDate.Value.Date;
                        }

                        if (parsedTime != null)
                        {
                            timeToken = parsedTime.Value.ToString();
                        }
                    }

                    // A separate date column overrides any date taken from the time cell. Its time
                    // part is used only when the time cell was blank, not when it held text that
                    // failed to parse.
                    if (dateIdx.HasValue && TryParseDateAndTime(SafeGet(cells, dateIdx.Value), out DateTime? explicitDate, out TimeSpan? dateOnlyTime))
                    {
                        if (explicitDate != null)
                        {
                            date = explicitDate.Value.Date;
                        }

                        if (dateOnlyTime != null && string.IsNullOrWhiteSpace(timeToken))
                        {
                            timeToken = dateOnlyTime.Value.ToString();
                        }
                    }
                }
                else
                {
                    // Fallback: token inference when there is no header or the Time/Symbol columns were missing.
                    InferFromCells(cells, out timeToken, out symbolToken, out date);
                    // This sits inside the row loop, so a header lacking Time or Symbol adds one
                    // such warning per data row.
                    if (headerLike && (!timeIdx.HasValue || !symIdx.HasValue))
                    {
                        warnings.Add($"Skipped header mapping on row {r + 1}; falling back to inference because required Time/Symbol columns were not found.");
                    }
                }

                // The symbol is checked before the time, so a row missing both reports only the
                // symbol.
                if (string.IsNullOrWhiteSpace(symbolToken))
                {
                    warnings.Add($"Skipped row {r + 1}: couldn't find symbol.");
                    continue;
                }

                if (!ResolveTimeOfDay(timeToken, date, ref warnedDefaultTime, out TimeSpan timeOfDay))
                {
                    warnings.Add($"Skipped row {r + 1}: couldn't parse time '{timeToken}'.");
                    continue;
                }

                string symbol = NormalizeSymbol(symbolToken);
                if (string.IsNullOrWhiteSpace(symbol))
                {
                    warnings.Add($"Skipped row {r + 1}: couldn't normalize symbol '{symbolToken}'.");
                    continue;
                }

                // Quantities are rounded to whole numbers by ParseQuantityToken; a missing column
                // or an unreadable cell gives null rather than zero.
                int? qty = qtyIdx.HasValue ? ParseQuantityToken(SafeGet(cells, qtyIdx.Value)) : null;
                decimal? price = priceIdx.HasValue ? ParseDecimalToken(SafeGet(cells, priceIdx.Value)) : null;
                decimal? pnl = pnlIdx.HasValue ? ParseDecimalToken(SafeGet(cells, pnlIdx.Value)) : null;

                // The side is derived while the quantity still has its sign, so a row with no side
                // text and quantity -100 becomes "S". The absolute value is taken only afterwards.
                string? side = NormalizeSideToken(
                    sideIdx.HasValue ? SafeGet(cells, sideIdx.Value) : null,
                    qty,
                    directionIdx.HasValue ? SafeGet(cells, directionIdx.Value) : null);

                // Keep side as the canonical direction and keep quantity positive for clearer trader UI.
                if (qty.HasValue && qty.Value < 0)
                {
                    qty = Math.Abs(qty.Value);
                }

                // The extra dictionary carries every mapped header column's raw text, including
                // ones with no role, so callers can read broker-specific fields.
                IReadOnlyDictionary<string, string>? extra = BuildExtraDict(headerLike, columnMap, cells);

                events.Add(new TradeEvent(
                    date,
                    timeOfDay,
                    symbol,
                    side,
                    price,
                    qty,
                    pnl,
                    extra));
            }

            if (nonFilledRows > 0)
            {
                warnings.Add($"Detected {nonFilledRows} non-filled rows (Rejected/Canceled/Cancelled).");
            }

            if (warnedDefaultTime)
            {
                warnings.Add($"Rows with a date but no time were placed at {DefaultTimeWhenMissing:hh\\:mm}.");
            }

            return events;
        }

        /// <summary>
        /// Builds two events per row: an open event with no P&amp;L and a close event carrying the
        /// row's P&amp;L. Both get the same quantity and the same extra dictionary instance.
        /// </summary>
        private static List<TradeEvent> ParseSummaryRows(
            IReadOnlyList<string[]> rows,
            int startRow,
            bool headerLike,
            IReadOnlyDictionary<string, int> columnMap,
            int? symIdx,
            int? qtyIdx,
            int? pnlIdx,
            int? directionIdx,
            int? sideIdx,
            int? statusIdx,
            int? openDateIdx,
            int? openTimeIdx,
            int? openDateTimeIdx,
            int? closeDateIdx,
            int? closeTimeIdx,
            int? closeDateTimeIdx,
            int? openPriceIdx,
            int? closePriceIdx,
            List<string> warnings)
        {
            var events = new List<TradeEvent>();
            bool warnedDefaultTime = false;
            int nonFilledRows = 0;

            for (int r = startRow; r < rows.Count; r++)
            {
                string[] cells = rows[r];
                if (IsNonExecutedRow(cells, statusIdx))
                {
                    nonFilledRows++;
                    continue;
                }

                // Summary mode is only chosen with a symbol column, and the -1 fallback makes
                // SafeGet return "" in any case.
                string symbol = NormalizeSymbol(SafeGet(cells, symIdx ?? -1));
                if (string.IsNullOrWhiteSpace(symbol))
                {
                    warnings.Add($"Skipped row {r + 1}: summary row missing symbol.");
                    continue;
                }

                if (!TryResolveDateAndTime(
                        cells,
                        openDateIdx,
                        openTimeIdx,
                        openDateTimeIdx,
                        fallbackDateIdx: null,
                        ref warnedDefaultTime,
                        out DateTime? openDate,
                        out TimeSpan openTime))
                {
                    warnings.Add($"Skipped row {r + 1}: couldn't parse open/entry date+time.");
                    continue;
                }

                // Passing the open date column as fallback lets a row with an open date and only a
                // close time take the open date for its close event.
                if (!TryResolveDateAndTime(
                        cells,
                        closeDateIdx,
                        closeTimeIdx,
                        closeDateTimeIdx,
                        fallbackDateIdx: openDateIdx,
                        ref warnedDefaultTime,
                        out DateTime? closeDate,
                        out TimeSpan closeTime))
                {
                    warnings.Add($"Skipped row {r + 1}: couldn't parse close/exit date+time.");
                    continue;
                }

                int? qty = qtyIdx.HasValue ? ParseQuantityToken(SafeGet(cells, qtyIdx.Value)) : null;
                // Summary sides come from DetermineSummarySides, not from the quantity sign, so
                // the sign is simply dropped here.
                if (qty.HasValue && qty.Value < 0)
                {
                    qty = Math.Abs(qty.Value);
                }

                decimal? openPrice = openPriceIdx.HasValue ? ParseDecimalToken(SafeGet(cells, openPriceIdx.Value)) : null;
                decimal? closePrice = closePriceIdx.HasValue ? ParseDecimalToken(SafeGet(cells, closePriceIdx.Value)) : null;
                decimal? pnl = pnlIdx.HasValue ? ParseDecimalToken(SafeGet(cells, pnlIdx.Value)) : null;

                DetermineSummarySides(
                    directionToken: directionIdx.HasValue ? SafeGet(cells, directionIdx.Value) : null,
                    sideToken: sideIdx.HasValue ? SafeGet(cells, sideIdx.Value) : null,
                    out string openSide,
                    out string closeSide);

                IReadOnlyDictionary<string, string>? extra = BuildExtraDict(headerLike, columnMap, cells);

                events.Add(new TradeEvent(openDate, openTime, symbol, openSide, openPrice, qty, null, extra));
                // When the close date could not be found (a close time alone with no fallback
                // date), the close event reuses the open date.
                events.Add(new TradeEvent(closeDate ?? openDate, closeTime, symbol, closeSide, closePrice, qty, pnl, extra));
            }

            if (nonFilledRows > 0)
            {
                warnings.Add($"Detected {nonFilledRows} non-filled rows (Rejected/Canceled/Cancelled).");
            }

            if (warnedDefaultTime)
            {
                warnings.Add($"Rows with a date but no time were placed at {DefaultTimeWhenMissing:hh\\:mm}.");
            }

            return events;
        }

        private static List<string[]> TokenizeRows(string raw, List<string> warnings)
        {
            var rows = new List<string[]>();
            if (string.IsNullOrWhiteSpace(raw))
            {
                return rows;
            }

            // Only the first non-blank line decides the delimiter, so a header without commas
            // makes the whole text be split on spaces even if later lines have commas.
            string? delimiter = DetectDelimiter(raw);
            if (delimiter == null)
            {
                // Lines of only spaces survive RemoveEmptyEntries but are dropped by the length
                // check below.
                string[] lines = raw.Split('\n', StringSplitOptions.RemoveEmptyEntries);
                foreach (string line in lines)
                {
                    string trimmed = line.Trim();
                    if (trimmed.Length == 0)
                    {
                        continue;
                    }

                    rows.Add(MultiSpaceRegex.Split(trimmed).Select(s => s.Trim()).ToArray());
                }

                return rows;
            }

            try
            {
                // TextFieldParser handles quoted fields, including delimiters and line breaks
                // inside quotes, which the workbook path relies on.
                using var parser = new TextFieldParser(new StringReader(raw));
                parser.HasFieldsEnclosedInQuotes = true;
                parser.TrimWhiteSpace = true;
                parser.SetDelimiters(delimiter);

                while (!parser.EndOfData)
                {
                    string[]? fields = parser.ReadFields();
                    if (fields == null)
                    {
                        continue;
                    }

                    string[] normalized = fields.Select(f => (f ?? "").Trim()).ToArray();
                    // Rows whose cells are all blank, such as ",,,", are dropped.
                    if (normalized.All(string.IsNullOrWhiteSpace))
                    {
                        continue;
                    }

                    rows.Add(normalized);
                }
            }
            catch (MalformedLineException ex)
            {
                warnings.Add($"CSV parser warning: {ex.Message}. Falling back to simple line splitting.");
                // This split ignores quoting: each line is cut at every delimiter, and surrounding
                // quotes are trimmed from each piece.
                string[] lines = raw.Split('\n', StringSplitOptions.RemoveEmptyEntries);
                foreach (string line in lines)
                {
                    string trimmed = line.Trim();
                    if (trimmed.Length == 0)
                    {
                        continue;
                    }

                    rows.Add(trimmed.Split(delimiter).Select(s => s.Trim().Trim('"')).ToArray());
                }
            }

            return rows;
        }

        private static string? DetectDelimiter(string raw)
        {
            string? firstLine = raw
                .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(l => l.Trim())
                .FirstOrDefault(l => l.Length > 0);

            if (string.IsNullOrWhiteSpace(firstLine))
            {
                return null;
            }

            // Priority is tab, then comma, then semicolon. For example, a first line
            // "Time,Symbol;Qty" gives a comma.
            if (firstLine.Contains('\t')) return "\t";
            if (firstLine.Contains(',')) return ",";
            if (firstLine.Contains(';')) return ";";
            return null;
        }

        private static bool LooksLikeHeaderRow(IReadOnlyList<string> row)
        {
            // A row holding a time of day is data, so a ticker that is also a header word ("COST",
            // "DAY") does not make it a header.
            return row.Any(LooksLikeHeaderToken) && !row.Any(cell => TimeParsing.TryParseTimeToken(cell, out _));
        }

        private static bool LooksLikeHeaderToken(string token)
        {
            string normalized = Normalize(token);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return false;
            }

            // All seventeen lists are checked; one match in any list is enough.
            string[][] all =
            {
                KnownTimeHeaders, KnownSymbolHeaders, KnownSideHeaders, KnownQtyHeaders, KnownPriceHeaders, KnownDateHeaders,
                KnownPnlHeaders, KnownStatusHeaders, KnownDirectionHeaders, KnownOpenDateHeaders, KnownOpenTimeHeaders,
                KnownOpenDateTimeHeaders, KnownCloseDateHeaders, KnownCloseTimeHeaders, KnownCloseDateTimeHeaders,
                KnownOpenPriceHeaders, KnownClosePriceHeaders
            };

            foreach (string[] group in all)
            {
                foreach (string known in group)
                {
                    string knownNorm = Normalize(known);
                    // The substring test makes any header containing a known name count, e.g.
                    // "Entry Time (ET)" counts; one matching cell marks a row without a time as a header.
                    if (normalized == knownNorm || normalized.Contains(knownNorm, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private static Dictionary<string, int> InferColumnMapWithoutHeader(IReadOnlyList<string> firstRow)
        {
            var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // With fewer than five cells nothing is inferred, and every role index comes back null
            // in Parse.
            if (firstRow.Count < 5)
            {
                return map;
            }

            // Layout one: the first cell parses as a date or time, and the second parses or at
            // least contains ':'. This maps date, time, symbol, qty, price and side by position.
            if (TryParseDateAndTime(firstRow[0], out DateTime? d1, out TimeSpan? t1) &&
                (TryParseDateAndTime(firstRow[1], out DateTime? d2, out _) || firstRow[1].Contains(':', StringComparison.Ordinal)))
            {
                map["date"] = 0;
                map["time"] = 1;
                map["symbol"] = 2;
                if (firstRow.Count > 3) map["qty"] = 3;
                if (firstRow.Count > 4) map["price"] = 4;
                if (firstRow.Count > 5) map["side"] = 5;
            }
            else if (TryParseDateAndTime(firstRow[0], out d2, out t1) && firstRow.Count > 1)
            {
                map["time"] = 0;
                map["symbol"] = 1;
                if (firstRow.Count > 2) map["side"] = 2;
                if (firstRow.Count > 3) map["qty"] = 3;
                if (firstRow.Count > 4) map["price"] = 4;
                if (firstRow.Count > 5 && d1 != null) map["date"] = 5;
            }

            // Since headerLike is false here, ParseExecutionRows still finds time, symbol and date
            // through InferFromCells; only the qty, price and side positions from this map are
            // used.
            return map;
        }

        private static IReadOnlyDictionary<string, string>? BuildExtraDict(bool headerLike, IReadOnlyDictionary<string, int> columnMap, IReadOnlyList<string> cells)
        {
            // Without a header there are no column names to use as keys, so no dictionary is
            // built.
            if (!headerLike)
            {
                return null;
            }

            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kvp in columnMap)
            {
                string value = SafeGet(cells, kvp.Value);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    // Keys are normalized header names, and blank cells are left out, so a missing
                    // key means the cell was empty.
                    dict[kvp.Key] = value;
                }
            }

            return dict;
        }

        private static bool IsNonExecutedRow(IReadOnlyList<string> cells, int? statusIdx)
        {
            if (statusIdx.HasValue && IsNonExecutedStatus(SafeGet(cells, statusIdx.Value)))
            {
                return true;
            }

            // Every cell is scanned, not just the status column, so a note cell containing one of
            // the status words also marks the row.
            foreach (string cell in cells)
            {
                if (IsNonExecutedStatus(cell))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Resolves one side of a summary row in this order: combined date-time column, date column
        /// (which may carry a time), fallback date when none was found yet, time column, and
        /// finally noon when only a date is known. It returns false only when neither a time nor a
        /// date came out.
        /// </summary>
        private static bool TryResolveDateAndTime(
            IReadOnlyList<string> cells,
            int? dateIdx,
            int? timeIdx,
            int? dateTimeIdx,
            int? fallbackDateIdx,
            ref bool warnedDefaultTime,
            out DateTime? date,
            out TimeSpan time)
        {
            date = null;
            time = default;

            if (dateTimeIdx.HasValue && TryParseDateAndTime(SafeGet(cells, dateTimeIdx.Value), out DateTime? mergedDate, out TimeSpan? mergedTime))
            {
                if (mergedDate != null)
                {
                    date = mergedDate.Value.Date;
                }

                // A merged cell with a date but no time keeps the date and falls through, so a
                // separate time column can still supply the time.
                if (mergedTime != null)
                {
                    time = mergedTime.Value;
                    return true;
                }
            }

            if (dateIdx.HasValue && TryParseDateAndTime(SafeGet(cells, dateIdx.Value), out DateTime? explicitDate, out TimeSpan? explicitTime))
            {
                if (explicitDate != null)
                {
                    date = explicitDate.Value.Date;
                }

                if (explicitTime != null)
                {
                    time = explicitTime.Value;
                    return true;
                }
            }

            if (fallbackDateIdx.HasValue && date == null &&
                TryParseDateAndTime(SafeGet(cells, fallbackDateIdx.Value), out DateTime? fallbackDate, out _))
            {
                date = fallbackDate?.Date;
            }

            // ResolveTimeOfDay already applies noon when a date is known, so the last block is
            // reached only when there is no time column.
            if (timeIdx.HasValue && ResolveTimeOfDay(SafeGet(cells, timeIdx.Value), date, ref warnedDefaultTime, out time))
            {
                return true;
            }

            if (date != null)
            {
                if (!warnedDefaultTime)
                {
                    warnedDefaultTime = true;
                }

                time = DefaultTimeWhenMissing;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reads a date and/or a time of day from one cell; only the part found is set, so a time
        /// alone gets no date. A date needs separators with a year, or eight digits, so symbols,
        /// quantities and prices are rejected. A UTC offset is honoured only after a time part and
        /// is converted to local time.
        /// </summary>
        private static bool TryParseDateAndTime([NotNullWhen(true)] string? token, out DateTime? date, out TimeSpan? time)
        {
            date = null;
            time = null;
            if (string.IsNullOrWhiteSpace(token))
            {
                return false;
            }

            string text = token.Trim();
            Match match = DatePrefixRegex.Match(text);
            if (!match.Success)
            {
                // A time of day alone must at least look like h:mm.
                if (text.Contains(':') && TimeParsing.TryParseTimeToken(text, out TimeSpan timeOnly))
                {
                    time = timeOnly;
                    return true;
                }

                return false;
            }

            string? timePart = match.Groups["time"].Success ? match.Groups["time"].Value : null;
            // An offset is honoured only in the time part. If DateTimeOffset parsing fails, the
            // text falls through to the plain date-and-time path below.
            if (timePart != null && ExplicitUtcOffsetRegex.IsMatch(timePart))
            {
                string withOffset = CompactUtcOffsetRegex.Replace(text, "${hours}:${minutes}");
                if (DateTimeOffset.TryParse(withOffset, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out DateTimeOffset offsetValue))
                {
                    // LocalDateTime converts to the machine's time zone, so the date can shift.
                    // For example, 23:30 at -05:00 read on a UTC machine becomes 04:30 on the next
                    // day.
                    DateTime local = offsetValue.LocalDateTime;
                    date = local.Date;
                    time = local.TimeOfDay;
                    return true;
                }
            }

            // A text that matches the date shape but is rejected by TimeParsing returns false,
            // even when it also holds a time.
            if (!TimeParsing.TryParseDateToken(match.Groups["date"].Value, out DateTime parsedDate))
            {
                return false;
            }

            date = parsedDate.Date;
            // A time part that fails to parse is dropped silently; the result is then a date alone
            // and the method still returns true.
            if (timePart != null && TimeParsing.TryParseTimeToken(timePart, out TimeSpan parsedTime))
            {
                time = parsedTime;
            }

            return true;
        }

        private static bool ResolveTimeOfDay(string? token, DateTime? knownDate, ref bool warnedDefaultTime, out TimeSpan timeOfDay)
        {
            timeOfDay = default;

            if (!string.IsNullOrWhiteSpace(token))
            {
                // A plain time is tried first. A full date-time is tried next, and its date part
                // is discarded because the caller already holds the date.
                if (TimeParsing.TryParseTimeToken(token, out timeOfDay))
                {
                    return true;
                }

                if (TryParseDateAndTime(token, out _, out TimeSpan? parsed) && parsed != null)
                {
                    timeOfDay = parsed.Value;
                    return true;
                }
            }

            // With a date but no usable time, the row is kept at noon and the flag makes the
            // caller add one summary warning.
            if (knownDate != null)
            {
                timeOfDay = DefaultTimeWhenMissing;
                warnedDefaultTime = true;
                return true;
            }

            return false;
        }

        private static void InferFromCells(IReadOnlyList<string> cells, out string? timeToken, out string? symbolToken, out DateTime? date)
        {
            timeToken = null;
            symbolToken = null;
            date = null;

            // The first date and the first time found win. Example: cells "09:31:05", "BUY",
            // "aapl", "100" give time 09:31:05; "BUY" matches the symbol pattern but is rejected
            // as a side word, so "AAPL" becomes the symbol.
            foreach (string cell in cells)
            {
                if (TryParseDateAndTime(cell, out DateTime? parsedDate, out TimeSpan? parsedTime))
                {
                    if (date == null && parsedDate != null)
                    {
                        date = parsedDate.Value.Date;
                    }

                    if (timeToken == null && parsedTime != null)
                    {
                        timeToken = parsedTime.Value.ToString();
                    }

                    // A cell that gave the date or time is not searched for the symbol ("AM").
                    continue;
                }

                if (symbolToken == null)
                {
                    // The match can come from inside a longer cell: "aapl 100 shares" upper-cased
                    // yields "AAPL".
                    Match match = SymbolRegex.Match(cell.ToUpperInvariant());
                    if (match.Success)
                    {
                        string normalized = NormalizeSymbol(match.Value);
                        if (!string.IsNullOrWhiteSpace(normalized) && !IsLikelyNotSymbol(normalized))
                        {
                            symbolToken = normalized;
                        }
                    }
                }
            }
        }

        private static void DetermineSummarySides(string? directionToken, string? sideToken, out string openSide, out string closeSide)
        {
            string directionNormalized = Normalize(directionToken);
            // The direction is passed along, so a blank side with direction "Short" also gives
            // "SS" here.
            string? explicitSide = NormalizeSideToken(sideToken, null, directionToken);

            if (explicitSide == "SS" || explicitSide == "SHORT" || explicitSide == "SELLSHORT")
            {
                openSide = "SS";
                closeSide = "BC";
                return;
            }

            // The direction is checked only when the side is not short, so a side such as "Sell"
            // with direction "Short" still opens short.
            if (directionNormalized.Contains("short", StringComparison.OrdinalIgnoreCase) ||
                directionNormalized == "ss" || directionNormalized == "sell short")
            {
                openSide = "SS";
                closeSide = "BC";
                return;
            }

            // Anything not marked short, including a missing side and direction, is taken as a
            // long trade: buy then sell.
            openSide = "B";
            closeSide = "S";
        }

        private static string? NormalizeSideToken(string? token, int? qty, string? directionToken)
        {
            // With no side text, a direction containing "short" or "long" decides, and a negative
            // quantity flips it to the closing side. Otherwise the quantity's sign decides, or
            // null when there is no quantity.
            string value = Normalize(token);
            if (string.IsNullOrWhiteSpace(value))
            {
                string direction = Normalize(directionToken);
                if (direction.Contains("short", StringComparison.OrdinalIgnoreCase))
                {
                    return qty.HasValue && qty.Value < 0 ? "BC" : "SS";
                }

                if (direction.Contains("long", StringComparison.OrdinalIgnoreCase))
                {
                    return qty.HasValue && qty.Value < 0 ? "S" : "B";
                }

                if (qty.HasValue)
                {
                    return qty.Value >= 0 ? "B" : "S";
                }

                return null;
            }

            // "Buy-to-Cover" and "buy_to_cover" both become "buy to cover" before the exact
            // matches below.
            value = value.Replace("-", " ").Replace("/", " ").Replace("_", " ");
            value = Regex.Replace(value, @"\s+", " ").Trim();

            if (value is "b" or "buy" or "bot" or "bto" or "buy to open") return "B";
            if (value is "s" or "sell" or "sld" or "stc" or "sell to close") return "S";
            if (value is "ss" or "short" or "sell short" or "sto" or "sell to open") return "SS";
            if (value is "bc" or "cover" or "buy to cover" or "btc") return "BC";
            // Substring checks run cover, short, sell, buy in that order, so "short sale" gives
            // "SS" and "buy cover" gives "BC". Unrecognised text falls back to the quantity's
            // sign, where zero counts as a buy.
            if (value.Contains("cover", StringComparison.OrdinalIgnoreCase)) return "BC";
            if (value.Contains("short", StringComparison.OrdinalIgnoreCase)) return "SS";
            if (value.Contains("sell", StringComparison.OrdinalIgnoreCase)) return "S";
            if (value.Contains("buy", StringComparison.OrdinalIgnoreCase)) return "B";

            if (!qty.HasValue) return null;
            return qty.Value >= 0 ? "B" : "S";
        }

        private static decimal? ParseDecimalToken(string? token)
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                return null;
            }

            token = token.Trim();
            bool negativeParens = false;
            // Accounting-style negatives are read, so "($1,234.50)" becomes -1234.50.
            if (token.StartsWith('(') && token.EndsWith(')'))
            {
                negativeParens = true;
                token = token[1..^1];
            }

            // A percent sign is stripped, not scaled: "12.5%" is read as 12.5.
            token = token.Replace("$", "").Replace(",", "").Replace("%", "").Trim();

            if (decimal.TryParse(token, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal value))
            {
                return negativeParens ? -value : value;
            }

            // Current culture is tried only after invariant parsing fails; NumberStyles.Any in
            // both passes allows signs, currency symbols and exponents.
            if (decimal.TryParse(token, NumberStyles.Any, CultureInfo.CurrentCulture, out value))
            {
                return negativeParens ? -value : value;
            }

            return null;
        }

        private static int? ParseQuantityToken(string? token)
        {
            decimal? parsed = ParseDecimalToken(token);
            if (parsed == null)
            {
                return null;
            }

            // Midpoints round away from zero: 2.5 gives 3 and -2.5 gives -3. A value outside the
            // int range throws OverflowException from the cast.
            decimal rounded = decimal.Round(parsed.Value, MidpointRounding.AwayFromZero);
            return (int)rounded;
        }

        private static int? FindBestIndex(IReadOnlyDictionary<string, int> map, IEnumerable<string> known)
        {
            // The first pass takes an exact header match in list order.
            foreach (string knownToken in known)
            {
                string normalized = Normalize(knownToken);
                if (map.TryGetValue(normalized, out int idx))
                {
                    return idx;
                }
            }

            // The second pass walks the map's entries in enumeration order and returns the first
            // key containing any known name. For example, "fill price (usd)" has no exact match,
            // but "price" is found inside it.
            foreach (var kvp in map)
            {
                foreach (string knownToken in known)
                {
                    string normalized = Normalize(knownToken);
                    if (kvp.Key.Contains(normalized, StringComparison.OrdinalIgnoreCase))
                    {
                        return kvp.Value;
                    }
                }
            }

            return null;
        }

        private static string NormalizeRaw(string? raw)
        {
            // Stripping the byte-order mark keeps it from becoming part of the first header name.
            return (raw ?? "").TrimStart('\uFEFF').Replace("\r\n", "\n").Replace('\r', '\n');
        }

        private static string Normalize(string? s)
        {
            // Both header cells and known names go through here, so "Fill  Time" and "fill time"
            // compare equal.
            return Regex.Replace((s ?? "").Trim().ToLowerInvariant(), @"\s+", " ");
        }

        private static string NormalizeSymbol(string? symbol)
        {
            if (string.IsNullOrWhiteSpace(symbol))
            {
                return "";
            }

            symbol = symbol.Trim().ToUpperInvariant();
            // Quotes are trimmed after whitespace, so a cell of " "aapl" " gives "AAPL".
            symbol = symbol.Trim('"');
            return symbol;
        }

        private static string SafeGet(IReadOnlyList<string> cells, int i)
        {
            // An out-of-range index, including -1, reads as "", so short rows simply leave later
            // columns blank.
            if (i < 0 || i >= cells.Count)
            {
                return "";
            }

            return (cells[i] ?? "").Trim();
        }

        private static bool IsLikelyNotSymbol(string token)
        {
            // These side words are kept out of symbol inference, so a real one-letter ticker "B"
            // or "S" is never inferred from headerless rows.
            return token is "BUY" or "SELL" or "LONG" or "SS" or "BC" or "SHORT" or "COVER" or "B" or "S";
        }

        private static bool IsNonExecutedStatus(string? status)
        {
            if (string.IsNullOrWhiteSpace(status))
            {
                return false;
            }

            // Case-insensitive substring tests: "cancel" covers Canceled, Cancelled and Cancel,
            // and the other three stems are matched the same way anywhere in the text.
            return status.IndexOf("cancel", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   status.IndexOf("reject", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   status.IndexOf("expired", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   status.IndexOf("void", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
