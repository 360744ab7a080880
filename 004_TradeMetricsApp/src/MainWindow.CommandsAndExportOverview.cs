/*
 * Serves the main window's commands: rich-text formatting in the journal editor, the trade grid's
 * right-click actions, the font dialog, the base folder picker, resets of the Trade Review filters
 * and of the global date filter, and the Excel export of trades in the current date range. The
 * export starts from the current date-filtered trade list and the start and end date filters. It
 * asks for options and a file path, then adds the chosen sheets to one workbook in a fixed order,
 * marks the workbook, saves it and can open it. Results and early exits are reported through
 * StatusText. While controls or dates are set in code, flags are raised around those changes and
 * are always cleared in finally blocks.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Tracing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Microsoft.VisualBasic;
using ClosedXML.Excel;
using TradeMetricsApp.Models;
using TradeMetricsApp.Services;
using DrawingSystemColors = System.Drawing.SystemColors;
using WindowsButton = System.Windows.Controls.Button;
using WindowsCheckBox = System.Windows.Controls.CheckBox;
using WindowsColor = System.Windows.Media.Color;
using WindowsComboBox = System.Windows.Controls.ComboBox;
using WindowsDataGrid = System.Windows.Controls.DataGrid;
using WindowsDataGridCell = System.Windows.Controls.DataGridCell;
using WindowsMessageBox = System.Windows.MessageBox;
using WindowsMessageBoxButton = System.Windows.MessageBoxButton;
using WindowsMessageBoxImage = System.Windows.MessageBoxImage;
using WindowsMessageBoxResult = System.Windows.MessageBoxResult;
using WindowsFontFamily = System.Windows.Media.FontFamily;
using WindowsControl = System.Windows.Controls.Control;
using WindowsFolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using WindowsForms = System.Windows.Forms;
using WindowsKeys = System.Windows.Input.Key;

namespace TradeMetricsApp
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Gives focus back to the journal editor, runs the routed editing command with the editor
        /// as its target, flags the journal as changed and re-syncs the toolbar toggles to the new
        /// formatting.
        /// </summary>
        private void ApplyJournalFormattingCommand(RoutedUICommand command)
        {
            // The editor control can be null, and then the call does nothing: no command runs and
            // the dirty flag stays as it was.
            if (JournalPreviewBox is null)
            {
                return;
            }

            JournalPreviewBox.Focus();
            command.Execute(null, JournalPreviewBox);
            _journalEditorDirty = true;
            UpdateJournalEditorFormattingState();
        }

        /// <summary>
        /// Reads the formatting of the current selection and shows it on the bold, italic and
        /// underline toggles and the font-size combo box.
        /// </summary>
        private void UpdateJournalEditorFormattingState()
        {
            if (JournalPreviewBox is null)
            {
                return;
            }

            // The flag is raised while the toggles and combo box are changed in code, so handlers
            // that check it can tell these changes from user input. The finally block clears it
            // even if a lookup throws.
            _suppressJournalEditorEvents = true;
            try
            {
                var selection = (TextRange)JournalPreviewBox.Selection;
                // For a selection with mixed values, WPF returns DependencyProperty.UnsetValue
                // instead of a FontWeight. The pattern match then fails and the toggle shows
                // unchecked.
                var fontWeightValue = selection.GetPropertyValue(TextElement.FontWeightProperty);
                JournalBoldButton.IsChecked = fontWeightValue is FontWeight fontWeight && fontWeight == FontWeights.Bold;

                var fontStyleValue = selection.GetPropertyValue(TextElement.FontStyleProperty);
                JournalItalicButton.IsChecked = fontStyleValue is FontStyle fontStyle && fontStyle == FontStyles.Italic;

                var textDecorationsValue = selection.GetPropertyValue(Inline.TextDecorationsProperty);
                // Any text decoration counts as underline here, so a selection that only has
                // strikethrough also turns the underline toggle on.
                JournalUnderlineButton.IsChecked = textDecorationsValue is TextDecorationCollection textDecorations && textDecorations.Count > 0;

                var fontSizeValue = selection.GetPropertyValue(TextElement.FontSizeProperty);
                // Sizes are rounded to whole numbers to match the combo box labels, so 13.6
                // becomes "14". A mixed or non-positive size falls back to "12".
                var normalizedFontSize = fontSizeValue is double fontSize && fontSize > 0
                    ? Math.Round(fontSize).ToString("0")
                    : "12";
                // Matches items by the exact text of their content, so only a ComboBoxItem whose
                // content prints as the rounded size is selected.
                var matchingItem = JournalFontSizeComboBox.Items
                    .OfType<ComboBoxItem>()
                    .FirstOrDefault(item => string.Equals(item.Content?.ToString(), normalizedFontSize, StringComparison.Ordinal));
                // When no item matches, for example a size of 15 that is not in the list, the item
                // at index 1 is selected. The combo box must therefore hold at least two items.
                JournalFontSizeComboBox.SelectedItem = matchingItem ?? JournalFontSizeComboBox.Items[1];
            }
            finally
            {
                _suppressJournalEditorEvents = false;
            }
        }

        /// <summary>
        /// Compares two trades by where they were imported from (file and sheet, ignoring case,
        /// plus row number), not by reference. If either side is null the result is false, so two
        /// nulls do not match.
        /// </summary>
        private static bool IsSameTradeIdentity(TradeRecord? left, TradeRecord? right)
        {
            if (left is null || right is null)
            {
                return false;
            }

            return string.Equals(left.SourceFile, right.SourceFile, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(left.SourceSheetName, right.SourceSheetName, StringComparison.OrdinalIgnoreCase) &&
                   left.SourceRowNumber == right.SourceRowNumber;
        }

        /// <summary>
        /// On right-click, selects the row under the pointer before the context menu opens, so the
        /// menu actions below work on the clicked trade and not on an older selection. Clicks that
        /// do not land on a TradeRecord row leave the selection as it is.
        /// </summary>
        private void TradeReviewGrid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            var trade = GetClickedRowItem<TradeRecord>(e.OriginalSource);
            if (trade is null)
            {
                return;
            }

            TradeReviewGrid.SelectedItem = trade;
            SelectedTrade = trade;
        }

        /// <summary>
        /// Opens the journal editor for the selected trade. The false flag is passed through as
        /// given.
        /// </summary>
        private void AddTradeJournalContext_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedTrade is null)
            {
                StatusText = "Select a trade first.";
                return;
            }

            OpenJournalEditorForTrade(SelectedTrade, false);
        }

        private void GoToJournalContext_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedTrade is null)
            {
                StatusText = "Select a trade first.";
                return;
            }

            NavigateToJournalTrade(SelectedTrade);
        }
        /// <summary>
        /// Export goes in this order: options dialog, then save dialog, then build the workbook.
        /// Cancelling either dialog stops the export without a status message.
        /// </summary>
        private void ExportFilteredData_Click(object sender, RoutedEventArgs e)
        {
            // The check uses the global date-filtered set, not the Trade Review filters. Symbol,
            // outcome and drilldown filters do not limit what is exported.
            if (_dateFilteredTrades.Count == 0)
            {
                StatusText = "No trades in the current global date range to export.";
                return;
            }

            var optionsWindow = new ExportOptionsWindow
            {
                Owner = this
            };

            if (optionsWindow.ShowDialog() != true)
            {
                return;
            }

            // The file name comes from the filter dates, with "all" for an open end. With no dates
            // set, it becomes trade-review-export-all-to-all.xlsx. The dialog opens in the base
            // folder if it exists, otherwise in Documents.
            var exportStartLabel = StartDateFilter?.ToString("yyyy-MM-dd") ?? "all";
            var exportEndLabel = EndDateFilter?.ToString("yyyy-MM-dd") ?? "all";
            var dialog = new SaveFileDialog
            {
                Title = "Export current date range",
                Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                DefaultExt = ".xlsx",
                FileName = $"trade-review-export-{exportStartLabel}-to-{exportEndLabel}.xlsx",
                InitialDirectory = Directory.Exists(BaseFolder)
                    ? BaseFolder
                    : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            };

            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            try
            {
                using var workbook = new XLWorkbook();

                // Each chosen sheet is added in this fixed order, so the sheet tabs always keep
                // this sequence whatever order the options were ticked in.
                if (optionsWindow.IncludeOverview) WriteExportOverviewSheet(workbook);
                if (optionsWindow.IncludeTrades) WriteExportTradesSheet(workbook);
                if (optionsWindow.IncludeTickers) WriteExportTickerSheet(workbook);
                if (optionsWindow.IncludeDayActivity) WriteExportVolumeSheet(workbook);
                if (optionsWindow.IncludeAnalytics) WriteExportAnalyticsSheet(workbook);

                // Runs after every sheet is added and before SaveAs, so whatever it writes to the
                // workbook goes into the saved file.
                ExportWorkbookIdentity.MarkWorkbook(workbook);

                workbook.SaveAs(dialog.FileName);

                if (optionsWindow.OpenAfterExport)
                {
                    // UseShellExecute opens the saved file in whichever application is registered
                    // for .xlsx files.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = dialog.FileName,
                        UseShellExecute = true
                    });
                }

                StatusText = $"Exported current date-range workbook: {dialog.FileName}";
            }
            catch (Exception ex)
            {
                // Any exception during building, saving or launching is shown in the status bar
                // and not rethrown. If only the launch fails, the file has already been saved.
                StatusText = $"Export failed: {ex.Message}";
            }
        }

        /// <summary>
        /// Runs the font dialog with live preview. A snapshot taken first is restored on cancel,
        /// and the settings are only saved when the dialog is confirmed.
        /// </summary>
        private void FontSettings_Click(object sender, RoutedEventArgs e)
        {
            var previousSettings = CloneUiFontSettings(_uiFontSettings);
            // The dialog gets its own copy, so edits inside it cannot change the live settings
            // object until a preview or the result is copied back.
            var fontWindow = new FontSettingsWindow(CloneUiFontSettings(_uiFontSettings))
            {
                Owner = this
            };

            // Each preview is cloned and applied at once, so the whole window reflects the choice
            // while the dialog is still open.
            fontWindow.PreviewChanged += settings =>
            {
                _uiFontSettings = CloneUiFontSettings(settings);
                ApplyUiFontSettings(_uiFontSettings);
            };

            if (fontWindow.ShowDialog() != true)
            {
                _uiFontSettings = previousSettings;
                ApplyUiFontSettings(_uiFontSettings);
                return;
            }

            _uiFontSettings = CloneUiFontSettings(fontWindow.SelectedSettings);
            ApplyUiFontSettings(_uiFontSettings);
            // Settings are saved only on confirm. Previews that were cancelled never reach the
            // saved settings.
            SaveSettings();

            var weightLabel = _uiFontSettings.Bold ? "Bold" : "Regular";
            var capsLabel = _uiFontSettings.AllCaps ? " + ALL CAPS" : string.Empty;
            // The size is printed with no decimal places. A bold, all-caps choice ends the message
            // with "Bold + ALL CAPS."
            StatusText = $"Font updated: {_uiFontSettings.Family} {_uiFontSettings.Size:0} {weightLabel}{capsLabel}.";
        }

        private void BrowseBaseFolder_Click(object sender, RoutedEventArgs e)
        {
            // Uses the Windows Forms folder picker. The using statement disposes it, and
            // BaseFolder changes only when the user confirms with OK.
            using var dialog = new WindowsFolderBrowserDialog
            {
                Description = "Select base folder to scan recursively for .xlsx and videos.",
                UseDescriptionForTitle = true
            };

            if (dialog.ShowDialog() == WindowsForms.DialogResult.OK)
            {
                BaseFolder = dialog.SelectedPath;
            }
        }

        private void ResetFilters_Click(object sender, RoutedEventArgs e)
        {
            // The reset only sets values. ApplyTradeFilters must run afterwards for the grid to
            // show the unfiltered list.
            ResetFiltersCore();
            ApplyTradeFilters();
            StatusText = "Trade Review filters reset.";
        }

        /// <summary>
        /// Puts the Trade Review filters back to their defaults: empty symbol text, "All" outcome
        /// and reason, newest-first sort, and all eight drilldown bucket filters cleared. The
        /// global date range is left alone.
        /// </summary>
        private void ResetFiltersCore()
        {
            SymbolFilter = string.Empty;
            SelectedOutcomeFilter = "All";
            SelectedTradeSort = "Date (Newest)";
            SelectedReasonFilter = "All";
            _drilldownTimeBucketFilter = string.Empty;
            _drilldownPriceBucketFilter = string.Empty;
            _drilldownWeekdayFilter = string.Empty;
            _drilldownSideFilter = string.Empty;
            _drilldownSessionFilter = string.Empty;
            _drilldownHoldBucketFilter = string.Empty;
            _drilldownSizeBucketFilter = string.Empty;
            _drilldownPnlBucketFilter = string.Empty;
        }

        private void ClearGlobalDateFilter_Click(object sender, RoutedEventArgs e)
        {
            DateTime? nextStartDate;
            string status;

            // Clicks alternate between two steps. The first sets the start date to January 1 of
            // the current year, the next removes the start date. Any other step value is treated
            // as a full clear and starts the cycle again.
            switch (_nextClearDateFilterStep)
            {
                case ClearDateFilterStep.YearStart:
                    nextStartDate = GetCurrentYearStartDate();
                    status = $"Global start date reset to {nextStartDate:yyyy-MM-dd}.";
                    _nextClearDateFilterStep = ClearDateFilterStep.FullyClear;
                    break;
                case ClearDateFilterStep.FullyClear:
                default:
                    nextStartDate = null;
                    status = "Global date filter cleared.";
                    _nextClearDateFilterStep = ClearDateFilterStep.YearStart;
                    break;
            }

            // The flag is raised while both dates change, so property-change handling that checks
            // it can treat them as one clear action. The end date is always removed, whichever
            // step runs.
            _isApplyingClearDateFilterStep = true;
            try
            {
                StartDateFilter = nextStartDate;
                EndDateFilter = null;
            }
            finally
            {
                _isApplyingClearDateFilterStep = false;
            }

            // The pending calendar token and selection are cleared after the dates, so a dashboard
            // day selection cannot narrow the range that was just reset.
            _pendingDashboardCalendarFilterToken = string.Empty;
            SetDashboardCalendarSelection(null, null, null);
            StatusText = status;
        }

        private void ClearDateFilterPreset_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem menuItem)
            {
                return;
            }

            // Reads the preset from the menu item's Tag. "All" removes the start date. A missing
            // or unknown tag falls back to the start of the current year, the same as "Year".
            var nextStartDate = (menuItem.Tag as string) switch
            {
                "Day" => DateTime.Today,
                "Week" => GetCurrentWeekStartDate(),
                "Month" => GetCurrentMonthStartDate(),
                "Year" => GetCurrentYearStartDate(),
                "All" => (DateTime?)null,
                _ => GetCurrentYearStartDate()
            };

            ApplyClearDateFilterPreset(nextStartDate);
        }

        /// <summary>
        /// Builds the summary sheet from the date-filtered trades: a title block, a meta row with
        /// the range and export time, eight metric cards, and three top-12 tables.
        /// </summary>
        private void WriteExportOverviewSheet(XLWorkbook workbook)
        {
            var worksheet = workbook.Worksheets.Add("Overview");
            StyleExportWorksheet(worksheet);

            var tradesForExport = _dateFilteredTrades.OrderBy(x => x.TradeDate).ToList();
            var totalGrossWinners = tradesForExport.Where(x => x.NetPnl > 0).Sum(x => x.NetPnl);
            // Losses are summed as negatives and then made positive. For example, trades of -50
            // and -30 give 80.
            var totalGrossLosers = Math.Abs(tradesForExport.Where(x => x.NetPnl < 0).Sum(x => x.NetPnl));
            var tradeDayCount = tradesForExport.Select(x => x.TradeDate.Date).Distinct().Count();
            var totalNetPnl = tradesForExport.Sum(x => x.NetPnl);
            // Trades with zero P&L count as non-wins. For example, 7 winners among 20 trades gives
            // a win rate of 35.
            var winRate = tradesForExport.Count > 0
                ? (decimal)tradesForExport.Count(x => x.NetPnl > 0) * 100m / tradesForExport.Count
                : 0m;
            var averagePerTrade = tradesForExport.Count > 0 ? totalNetPnl / tradesForExport.Count : 0m;
            // Divides by distinct calendar days with trades, not by trade count. For example, a
            // net of 1000 over 4 trading days gives 250.
            var averagePerDay = tradeDayCount > 0 ? totalNetPnl / tradeDayCount : 0m;

            WriteExportTitleBlock(worksheet, "BelsaLia Metrics Export");
            worksheet.Cell(3, 1).Value = "Date Range";
            // Open ends of the range show as "All". The export time is written as a real date
            // value with its own display format.
            worksheet.Cell(3, 2).Value = $"{(StartDateFilter?.ToString("yyyy-MM-dd") ?? "All")} -> {(EndDateFilter?.ToString("yyyy-MM-dd") ?? "All")}";
            worksheet.Cell(3, 5).Value = "Exported";
            worksheet.Cell(3, 6).Value = DateTime.Now;
            worksheet.Cell(3, 6).Style.DateFormat.Format = "yyyy-MM-dd h:mm:ss AM/PM";
            StyleExportMetaRow(worksheet.Range("3:3"));

            // The cards sit in two rows of four, at rows 5 and 9, each spanning a pair of columns.
            WriteMetricCard(worksheet, 5, 1, 2, "Trades", tradesForExport.Count, "Currently inside the global date range.", false, false, null);
            WriteMetricCard(worksheet, 5, 3, 4, "Net P&L", totalNetPnl, "Total realized net across the selected range.", true, false, totalNetPnl);
            WriteMetricCard(worksheet, 5, 5, 6, "Win Rate", winRate, "Percent of trades finishing green.", false, true, null);
            WriteMetricCard(worksheet, 5, 7, 8, "Distinct Symbols", tradesForExport.Select(x => x.Symbol).Distinct(StringComparer.OrdinalIgnoreCase).Count(), "Unique tickers traded.", false, false, null);

            WriteMetricCard(worksheet, 9, 1, 2, "Gross Winners", totalGrossWinners, "Sum of all positive trades.", true, false, totalGrossWinners);
            // The card shows the positive total, while the last argument passes it as a negative
            // number.
            WriteMetricCard(worksheet, 9, 3, 4, "Gross Losers", totalGrossLosers, "Absolute sum of all losing trades.", true, false, -totalGrossLosers);
            WriteMetricCard(worksheet, 9, 5, 6, "Avg / Trade", averagePerTrade, "Average outcome per trade.", true, false, averagePerTrade);
            WriteMetricCard(worksheet, 9, 7, 8, "Avg / Day", averagePerDay, "Average net per trading day.", true, false, averagePerDay);

            // Symbols are grouped ignoring case, so "aapl" and "AAPL" form one row keyed by the
            // first spelling found. Rows are ranked by net P&L and cut to 12.
            var symbolRows = tradesForExport
                .GroupBy(x => x.Symbol, StringComparer.OrdinalIgnoreCase)
                .Select(g =>
                {
                    var groupTrades = g.ToList();
                    var pnl = groupTrades.Sum(x => x.NetPnl);
                    var wins = groupTrades.Count(x => x.NetPnl > 0);
                    var winPct = groupTrades.Count == 0 ? 0m : (decimal)wins * 100m / groupTrades.Count;
                    return new object[]
                    {
                        g.Key,
                        groupTrades.Count,
                        pnl,
                        groupTrades.Count == 0 ? 0m : pnl / groupTrades.Count,
                        CalculateAveragePnlPercent(groupTrades),
                        winPct
                    };
                })
                .OrderByDescending(x => (decimal)x[2])
                .Take(12)
                .ToList();

            // Sits at row 13 on the left, next to the day table that starts at column 7.
            WriteExportTable(
                worksheet,
                13,
                1,
                "Top Tickers",
                new[] { "Symbol", "Trades", "Net P&L", "Avg / Trade", "Avg P&L %", "Win %" },
                symbolRows,
                new[] { 3, 4 },
                new[] { 6 },
                new[] { 5 },
                new[] { 3, 4 },
                null);

            // Shares add up absolute quantities, so short trades add to volume instead of
            // cancelling longs.
            var dayRows = tradesForExport
                .GroupBy(x => x.TradeDate.Date)
                .Select(g =>
                {
                    var dayTrades = g.ToList();
                    var pnl = dayTrades.Sum(x => x.NetPnl);
                    var dayTypeLabel = pnl > 0 ? "Green Day" : pnl < 0 ? "Red Day" : "Flat Day";
                    return new object[]
                    {
                        g.Key,
                        dayTypeLabel,
                        dayTrades.Sum(x => Math.Abs(x.Quantity)),
                        dayTrades.Count,
                        pnl
                    };
                })
                .OrderByDescending(x => Math.Abs((decimal)x[4]))
                .Take(12)
                .ToList();

            WriteExportTable(
                worksheet,
                13,
                7,
                "Top Day Moves",
                new[] { "Date", "Day Type", "Shares", "Trades", "Net P&L" },
                dayRows,
                null,
                null,
                null,
                new[] { 5 },
                new[] { 1 });

            // Trades with blank reasons are left out. Reasons are trimmed and grouped ignoring
            // case, so " Breakout" and "breakout" merge.
            var topReasons = tradesForExport
                .Where(x => !string.IsNullOrWhiteSpace(x.EntryReason))
                .GroupBy(x => x.EntryReason.Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(g =>
                {
                    var groupTrades = g.ToList();
                    var pnl = groupTrades.Sum(x => x.NetPnl);
                    var wins = groupTrades.Count(x => x.NetPnl > 0);
                    var winPct = groupTrades.Count == 0 ? 0m : (decimal)wins * 100m / groupTrades.Count;
                    return new object[]
                    {
                        g.Key,
                        groupTrades.Count,
                        pnl,
                        groupTrades.Count == 0 ? 0m : pnl / groupTrades.Count,
                        CalculateAveragePnlPercent(groupTrades),
                        winPct
                    };
                })
                .OrderByDescending(x => (decimal)x[2])
                .Take(12)
                .ToList();

            // Starts at row 30, below the two tables above, which start at row 13 and hold at most
            // 12 data rows each.
            WriteExportTable(
                worksheet,
                30,
                1,
                "Setup Reason Snapshot",
                new[] { "Reason", "Trades", "Net P&L", "Avg / Trade", "Avg P&L %", "Win %" },
                topReasons,
                new[] { 3, 4 },
                new[] { 6 },
                new[] { 5 },
                new[] { 3, 4 },
                null);

            // Column widths are fitted to the content first, then wrapping is turned on for
            // columns 1 to 12, so long text wraps inside those widths.
            worksheet.Columns().AdjustToContents();
            worksheet.Columns(1, 12).Style.Alignment.WrapText = true;
        }
    }
}
