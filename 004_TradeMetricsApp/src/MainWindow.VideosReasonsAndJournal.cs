/*
 * Supports the trade review and journal screens of the main window. Analytics P&L rows become bars
 * centred on a midline, and candidate videos are matched to the selected trade. One of them is
 * picked as the default by trade sequence, then row number, then matcher order. Entry reasons and
 * journal notes are saved through the reason service and mirrored onto the in-memory trade only
 * after a successful save. The inline journal editor shares the `_journalEditorDirty` and
 * `_suppressJournalEditorEvents` flags with its handlers. Any action that leaves a journal trade
 * first goes through `ResolvePendingJournalChanges`, so unsaved edits are saved, discarded or the
 * action is cancelled.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using TradeMetricsApp.Models;
using TradeMetricsApp.Services;
using WpfButton = System.Windows.Controls.Button;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfClipboard = System.Windows.Clipboard;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;
using WpfSize = System.Windows.Size;
using WpfColor = System.Windows.Media.Color;
using WpfMediaColorConverter = System.Windows.Media.ColorConverter;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;

namespace TradeMetricsApp;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Turns label/P&amp;L rows into bars that grow right from `AnalyticsBarHalfWidth` for gains
    /// and left for losses, scaled against the largest absolute P&amp;L in the set. Items are
    /// appended to `target` in the order given; the target is not cleared here.
    /// </summary>
    private static void BuildBarsInCurrentOrder(
        IEnumerable<(string Label, decimal Pnl, int Trades, decimal WinRate)> source,
        ObservableCollection<AnalyticsBarItem> target)
    {
        // Materialised once because the rows are walked twice: once for the maximum and once to
        // build items.
        var rows = source.ToList();
        var maxAbsPnl = rows.Count > 0
            ? rows.Max(x => Math.Abs(x.Pnl))
            : 0m;
        // An empty list or all-zero P&L gives a maximum of 0. Using 1 avoids dividing by zero, and
        // every bar then gets width 0 anyway.
        if (maxAbsPnl <= 0m)
        {
            maxAbsPnl = 1m;
        }

        foreach (var row in rows)
        {
            // Worked example: maximum 200 and P&L -50 give ratio 0.25. Width is 0.25 ×
            // `AnalyticsBarMaxHalfWidth`, raised to at least 4 so small values stay visible. Left
            // is `AnalyticsBarHalfWidth` minus that width, so the bar ends at the midline.
            var absPnl = Math.Abs(row.Pnl);
            var ratio = (double)(absPnl / maxAbsPnl);
            var barWidth = absPnl <= 0m
                ? 0.0
                : Math.Max(4.0, AnalyticsBarMaxHalfWidth * ratio);
            var barLeft = row.Pnl >= 0m
                ? AnalyticsBarHalfWidth
                : AnalyticsBarHalfWidth - barWidth;

            // Positive, negative and exactly zero P&L each get their own fixed brush. Zero rows
            // have no bar width but still show label and detail text.
            target.Add(new AnalyticsBarItem
            {
                Label = row.Label,
                Trades = row.Trades,
                WinRatePct = row.WinRate,
                NetPnl = row.Pnl,
                BarWidth = barWidth,
                BarLeft = barLeft,
                DetailText = $"T:{row.Trades}  W:{row.WinRate:N1}%",
                Fill = row.Pnl > 0m
                    ? CreateFrozenBrush("#22C55E")
                    : row.Pnl < 0m
                        ? CreateFrozenBrush("#EF4444")
                        : CreateFrozenBrush("#64748B")
            });
        }
    }

    /// <summary>
    /// Rebuilds the video list and summary text for `SelectedTrade`. The collection and selection
    /// are cleared first, so a null trade leaves an empty list rather than stale matches.
    /// </summary>
    private void RefreshVideoMatches()
    {
        VideoMatches.Clear();
        SelectedVideoMatch = null;

        if (SelectedTrade is null)
        {
            SelectedTradeSummary = "No trade selected.";
            VideoMatchSummary = "No matched videos.";
            return;
        }

        // A blank reason shows a placeholder in the summary; the trade's own `EntryReason` is not
        // changed.
        var reasonText = string.IsNullOrWhiteSpace(SelectedTrade.EntryReason)
            ? "No setup reason"
            : SelectedTrade.EntryReason;
        SelectedTradeSummary = $"{SelectedTrade.TradeDate:yyyy-MM-dd h:mm:ss tt}  |  {SelectedTrade.Symbol}  |  {CurrencyDisplay.Format(SelectedTrade.NetPnl, 2)}  |  {SelectedTrade.PnlPercentDisplay}  |  {reasonText}";

        // Up to 100 candidates are requested from the matcher. The default pick below works only
        // within this list, and falls back to its first item.
        var matches = _videoMatcher.FindMatches(SelectedTrade, _allVideos, 100);
        foreach (var match in matches)
        {
            VideoMatches.Add(match);
        }

        SelectedVideoMatch = ChooseDefaultVideoMatchForTrade(SelectedTrade, matches);
        VideoMatchSummary = $"Matched videos: {VideoMatches.Count}";
    }

    /// <summary>
    /// Picks the default video in four steps. First, a file whose trade number equals the trade's
    /// 1-based position in its source file. Next, the closest numbered file within 2 of that
    /// position. Then a file whose row number equals `SourceRowNumber`. Last, the first match.
    /// Returns null only when the list is empty.
    /// </summary>
    private VideoMatch? ChooseDefaultVideoMatchForTrade(TradeRecord trade, IReadOnlyList<VideoMatch> matches)
    {
        if (matches.Count == 0)
        {
            return null;
        }

        if (TryGetTradeSequenceInSourceFile(trade, out var tradeSequence))
        {
            var tradeMatch = matches.FirstOrDefault(x =>
                TryExtractVideoNumber(VideoTradeNumberRegex, x.FileName, out var number) && number == tradeSequence);
            if (tradeMatch != null)
            {
                return tradeMatch;
            }

            // Ties on distance go to the higher matcher score, then the file name ignoring case.
            // Example: sequence 7 with files numbered 5 and 10 gives distances 2 and 3, so file 5
            // wins. If only file 10 existed, its distance of 3 fails the check below.
            var nearbyTradeMatch = matches
                .Select(x => new
                {
                    Match = x,
                    Number = TryExtractVideoNumber(VideoTradeNumberRegex, x.FileName, out var number) ? number : (int?)null
                })
                .Where(x => x.Number.HasValue)
                .OrderBy(x => Math.Abs(x.Number!.Value - tradeSequence))
                .ThenByDescending(x => x.Match.Score)
                .ThenBy(x => x.Match.FileName, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();

            if (nearbyTradeMatch != null && Math.Abs(nearbyTradeMatch.Number!.Value - tradeSequence) <= 2)
            {
                return nearbyTradeMatch.Match;
            }
        }

        // Row-number matching is skipped for non-positive row numbers, which is also the case when
        // the trade has no usable source row.
        if (trade.SourceRowNumber > 0)
        {
            var rowMatch = matches.FirstOrDefault(x =>
                TryExtractVideoNumber(VideoRowNumberRegex, x.FileName, out var number) && number == trade.SourceRowNumber);
            if (rowMatch != null)
            {
                return rowMatch;
            }
        }

        return matches[0];
    }

    /// <summary>
    /// Gives the trade's 1-based position among all loaded trades from the same source file
    /// (case-insensitive), ordered by trade date and then row number. Example: the third trade of
    /// that file by time yields 3. Returns false with 0 when the file name is blank or the trade
    /// cannot be located.
    /// </summary>
    private bool TryGetTradeSequenceInSourceFile(TradeRecord trade, out int sequence)
    {
        sequence = 0;
        if (string.IsNullOrWhiteSpace(trade.SourceFile))
        {
            return false;
        }

        var orderedSourceTrades = _allTrades
            .Where(x => string.Equals(x.SourceFile, trade.SourceFile, StringComparison.OrdinalIgnoreCase))
            .OrderBy(x => x.TradeDate)
            .ThenBy(x => x.SourceRowNumber)
            .ToList();

        if (orderedSourceTrades.Count == 0)
        {
            return false;
        }

        // The trade is found by reference, or by matching row, sheet, date and symbol. That second
        // test lets an equal copy of the record still be found.
        var index = orderedSourceTrades.FindIndex(x =>
            ReferenceEquals(x, trade) ||
            (x.SourceRowNumber == trade.SourceRowNumber &&
             string.Equals(x.SourceSheetName, trade.SourceSheetName, StringComparison.OrdinalIgnoreCase) &&
             x.TradeDate == trade.TradeDate &&
             string.Equals(x.Symbol, trade.Symbol, StringComparison.OrdinalIgnoreCase)));

        if (index < 0)
        {
            // Looser fallback on row and sheet only. When several trades share them, the earliest
            // in the ordered list wins.
            index = orderedSourceTrades.FindIndex(x =>
                x.SourceRowNumber == trade.SourceRowNumber &&
                string.Equals(x.SourceSheetName, trade.SourceSheetName, StringComparison.OrdinalIgnoreCase));
        }

        if (index < 0)
        {
            return false;
        }

        sequence = index + 1;
        return true;
    }

    /// <summary>
    /// Reads capture group 1 of `pattern` as an integer. Fails on blank text, no match, or a group
    /// that `int.TryParse` rejects, such as one too large for an int.
    /// </summary>
    private static bool TryExtractVideoNumber(Regex pattern, string text, out int number)
    {
        number = 0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var match = pattern.Match(text);
        return match.Success && int.TryParse(match.Groups[1].Value, out number);
    }

    /// <summary>
    /// Async void because it is an event handler. The file is checked before playback is attempted,
    /// so a missing file only updates the status.
    /// </summary>
    private async void PlaySelectedVideo_Click(object sender, RoutedEventArgs e)
    {
        var selectedPath = SelectedVideoMatch?.VideoPath;
        if (string.IsNullOrWhiteSpace(selectedPath) || !File.Exists(selectedPath))
        {
            StatusText = "Select a trade and a video first.";
            return;
        }

        await TryPlaySelectedVideoAsync();
    }

    private void StopVideo_Click(object sender, RoutedEventArgs e)
    {
        _player.Stop();
        StatusText = "Playback stopped.";
    }

    /// <summary>
    /// Adds a reason option to the catalog and preselects it; no trade is changed until it is
    /// assigned. Input is trimmed, and whitespace-only text is rejected after an OK.
    /// </summary>
    private void AddReason_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new ReasonPromptWindow
        {
            Owner = this
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        var reason = dialog.ReasonText.Trim();
        if (string.IsNullOrWhiteSpace(reason))
        {
            StatusText = "Reason cannot be empty.";
            return;
        }

        // Catalog entry and selection are set before settings are saved, so the saved settings
        // include the new option.
        EnsureReasonInCatalog(reason);
        SelectedTradeReason = reason;
        SaveSettings();
        StatusText = "Added reason option: " + reason;
    }

    /// <summary>
    /// Saves the chosen reason for the selected trade through the reason service. The in-memory
    /// record is touched only when that save succeeds, so a failed save leaves trade and lists
    /// unchanged.
    /// </summary>
    private void AssignReasonToTrade_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedTrade is null)
        {
            StatusText = "Select a trade first.";
            return;
        }

        var reason = SelectedTradeReason?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(reason))
        {
            StatusText = "Choose or add a reason before assigning.";
            return;
        }

        var saveResult = _reasonService.SaveReason(SelectedTrade, reason);
        if (!saveResult.Success)
        {
            StatusText = saveResult.Message;
            return;
        }

        SelectedTrade.EntryReason = reason;
        EnsureReasonInCatalog(reason);
        // The global date filter is reapplied first and then the trade filters. This lets lists
        // that filter or show by reason pick up the change, and the video summary line is rebuilt
        // with the new reason text.
        ApplyGlobalDateFilter();
        ApplyTradeFilters();
        RefreshVideoMatches();
        SaveSettings();
        StatusText = "Reason saved (" + saveResult.StorageTarget + "): " + reason;
    }

    /// <summary>
    /// Persists an empty reason, then clears both the trade's reason and the picker. The reason
    /// catalog keeps the option.
    /// </summary>
    private void ClearTradeReason_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedTrade is null)
        {
            StatusText = "Select a trade first.";
            return;
        }

        var saveResult = _reasonService.SaveReason(SelectedTrade, string.Empty);
        if (!saveResult.Success)
        {
            StatusText = saveResult.Message;
            return;
        }

        SelectedTrade.EntryReason = string.Empty;
        SelectedTradeReason = string.Empty;
        ApplyGlobalDateFilter();
        ApplyTradeFilters();
        RefreshVideoMatches();
        StatusText = "Trade reason cleared (" + saveResult.StorageTarget + ").";
    }

    private void AddTradeNote_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedTrade is null)
        {
            StatusText = "Select a trade first.";
            return;
        }

        OpenJournalEditorForTrade(SelectedTrade);
    }

    private void GoToJournalForSelectedTrade_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedTrade is null)
        {
            StatusText = "Select a trade first.";
            return;
        }

        NavigateToJournalTrade(SelectedTrade);
    }

    /// <summary>
    /// Opens the modal note editor, seeded with the trade's note, the current journal template and
    /// the default template. Saves the template whenever the dialog is accepted, then saves the
    /// note through the reason service. A failed note save still keeps the updated template.
    /// </summary>
    private void OpenJournalEditorForTrade(TradeRecord trade, bool navigateToJournalAfterSave = false)
    {
        var dialog = new NotePromptWindow(trade.EntryNote, JournalTemplate, DefaultJournalTemplate)
        {
            Owner = this
        };

        // The gesture popup is closed so it does not float over the modal dialog. The finally
        // block restores it whether the dialog was accepted or cancelled.
        MainVideoGesturePopup.IsOpen = false;
        try
        {
            if (dialog.ShowDialog() != true)
            {
                return;
            }
        }
        finally
        {
            UpdateMainVideoGesturePopup();
        }

        JournalTemplate = dialog.TemplateContent;
        SaveSettings();

        var saveResult = _reasonService.SaveNote(trade, dialog.NoteText);
        if (!saveResult.Success)
        {
            StatusText = saveResult.Message;
            return;
        }

        trade.EntryNote = dialog.NoteText;
        ApplyTradeFilters();
        RefreshVideoMatches();
        RefreshJournalTrades();
        // The video list is rebuilt once more here only when the edited trade is the one selected
        // in Trade Review.
        if (ReferenceEquals(SelectedTrade, trade))
        {
            RefreshVideoMatches();
        }

        // Either switches to the Journal tab on this trade or just reloads the inline preview for
        // the current journal selection.
        if (navigateToJournalAfterSave)
        {
            NavigateToJournalTrade(trade);
        }
        else
        {
            UpdateJournalPreview();
        }

        StatusText = "Journal saved (" + saveResult.StorageTarget + ").";
    }

    /// <summary>
    /// Selects the trade in the Journal tab. When the current journal list does not contain it, the
    /// tag-only and text filters are cleared and the list rebuilt. A trade outside the
    /// date-filtered set still will not appear.
    /// </summary>
    private void NavigateToJournalTrade(TradeRecord trade)
    {
        if (!JournalTrades.Contains(trade))
        {
            JournalOnlyTagged = false;
            JournalFilterText = string.Empty;
            RefreshJournalTrades();
        }

        SelectedJournalTrade = trade;
        MainTabControl.SelectedItem = JournalTab;
        UpdateMainTabHeaderButtons();
        // Scrolling and focus are queued at Background priority so they run after the tab switch
        // has been processed.
        Dispatcher.BeginInvoke(new System.Action(() =>
        {
            JournalTradesGrid?.ScrollIntoView(trade);
            JournalTradesGrid?.Focus();
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Rebuilds `JournalTrades` from the date-filtered trades, newest days first, applying the
    /// tagged-only and free-text filters. Skipped while loading.
    /// </summary>
    private void RefreshJournalTrades()
    {
        if (_isLoading)
        {
            return;
        }

        var selected = SelectedJournalTrade;
        IEnumerable<TradeRecord> rows = _dateFilteredTrades;

        if (JournalOnlyTagged)
        {
            rows = rows.Where(x => !string.IsNullOrWhiteSpace(x.EntryNotePreview));
        }

        if (!string.IsNullOrWhiteSpace(JournalFilterText))
        {
            var filter = JournalFilterText.Trim();
            // Text filter is a case-insensitive substring test against symbol, reason, note
            // preview and source file. The trimmed filter text is used.
            rows = rows.Where(x =>
                x.Symbol.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                x.EntryReason.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                x.EntryNotePreview.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                x.SourceFile.Contains(filter, StringComparison.OrdinalIgnoreCase));
        }

        JournalTrades.Clear();
        foreach (var row in OrderTradesByDayThenTime(rows, newestDaysFirst: true))
        {
            JournalTrades.Add(row);
        }

        // Selection is restored in priority order: the previous journal selection, then the Trade
        // Review selection, then the first row. It becomes null when the list is empty.
        if (selected is not null && JournalTrades.Contains(selected))
        {
            SelectedJournalTrade = selected;
        }
        else if (SelectedTrade is not null && JournalTrades.Contains(SelectedTrade))
        {
            SelectedJournalTrade = SelectedTrade;
        }
        else
        {
            SelectedJournalTrade = JournalTrades.FirstOrDefault();
        }
    }

    /// <summary>
    /// Loads the selected journal trade's note into the rich text editor. A blank note shows the
    /// journal template instead, and a blank template leaves the note's own blank value.
    /// </summary>
    private void UpdateJournalPreview()
    {
        if (JournalPreviewBox is null)
        {
            return;
        }

        var journalContent = SelectedJournalTrade?.EntryNote;
        if (string.IsNullOrWhiteSpace(journalContent) && !string.IsNullOrWhiteSpace(JournalTemplate))
        {
            journalContent = JournalTemplate;
        }

        // The suppress flag stops the TextChanged and SelectionChanged handlers from reacting to
        // this programmatic load. Without it, loading a note would mark the editor dirty. The flag
        // is reset in finally even if deserialisation throws.
        _suppressJournalEditorEvents = true;
        try
        {
            var document = JournalContentSerializer.DeserializeToDocument(journalContent);
            document.PagePadding = new Thickness(0);
            JournalPreviewBox.Document = document;
            _journalEditorDirty = false;
            UpdateJournalEditorFormattingState();
        }
        finally
        {
            _suppressJournalEditorEvents = false;
        }
    }

    /// <summary>
    /// The double-click is marked handled and nothing else happens.
    /// </summary>
    private void JournalTradesGrid_MouseDoubleClick(object sender, WpfMouseButtonEventArgs e)
    {
        e.Handled = true;
    }

    private void GoToTradeReviewFromJournal_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedJournalTrade is null)
        {
            StatusText = "Select a journal trade first.";
            return;
        }

        NavigateTradeReviewFromJournal(SelectedJournalTrade, playVideo: false);
    }

    private void GoToVideoFromJournal_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedJournalTrade is null)
        {
            StatusText = "Select a journal trade first.";
            return;
        }

        OpenTradeInExternalPlayer(SelectedJournalTrade);
    }

    private void SaveSelectedJournal_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedJournalTrade is null)
        {
            StatusText = "Select a journal trade first.";
            return;
        }

        // Explicit save: not silent, so "no changes" is reported, and the journal list is rebuilt
        // after a successful write.
        TryPersistJournalEditorChanges(SelectedJournalTrade, silentIfNoChanges: false, refreshCollections: true);
    }

    /// <summary>
    /// Edits the template only. The preview is reloaded just when the selected journal trade has no
    /// note and the editor holds no unsaved edits, so typed text is never overwritten.
    /// </summary>
    private void EditJournalTemplate_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new JournalTemplateWindow(JournalTemplate, DefaultJournalTemplate)
        {
            Owner = this
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        JournalTemplate = dialog.TemplateText;
        SaveSettings();

        if (SelectedJournalTrade is not null && string.IsNullOrWhiteSpace(SelectedJournalTrade.EntryNote) && !_journalEditorDirty)
        {
            UpdateJournalPreview();
        }

        StatusText = "Journal template updated.";
    }

    /// <summary>
    /// Any user edit while a journal trade is selected marks the editor dirty. Events raised during
    /// programmatic loads are ignored via the suppress flag.
    /// </summary>
    private void JournalPreviewBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_suppressJournalEditorEvents || SelectedJournalTrade is null)
        {
            return;
        }

        _journalEditorDirty = true;
    }

    private void JournalPreviewBox_SelectionChanged(object sender, RoutedEventArgs e)
    {
        if (_suppressJournalEditorEvents)
        {
            return;
        }

        UpdateJournalEditorFormattingState();
    }

    private void JournalBoldButton_Click(object sender, RoutedEventArgs e)
    {
        ApplyJournalFormattingCommand(EditingCommands.ToggleBold);
    }

    private void JournalItalicButton_Click(object sender, RoutedEventArgs e)
    {
        ApplyJournalFormattingCommand(EditingCommands.ToggleItalic);
    }

    private void JournalUnderlineButton_Click(object sender, RoutedEventArgs e)
    {
        ApplyJournalFormattingCommand(EditingCommands.ToggleUnderline);
    }

    /// <summary>
    /// Applies the chosen size to the current editor selection. Items whose content does not parse
    /// as a number under the current culture are ignored.
    /// </summary>
    private void JournalFontSizeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressJournalEditorEvents || JournalPreviewBox is null)
        {
            return;
        }

        if (JournalFontSizeComboBox.SelectedItem is not ComboBoxItem item ||
            !double.TryParse(item.Content?.ToString(), out var size))
        {
            return;
        }

        // Focus is given to the editor first so the size is applied to its text selection.
        JournalPreviewBox.Focus();
        JournalPreviewBox.Selection.ApplyPropertyValue(TextElement.FontSizeProperty, size);
        _journalEditorDirty = true;
        UpdateJournalEditorFormattingState();
    }

    /// <summary>
    /// Leaves the journal for Trade Review only after pending edits are resolved. No status text is
    /// passed when video playback is requested.
    /// </summary>
    private void NavigateTradeReviewFromJournal(TradeRecord trade, bool playVideo)
    {
        if (!ResolvePendingJournalChanges(trade, "opening Trade Review + Video", refreshCollections: true))
        {
            return;
        }

        OpenTradeReviewForTrade(trade, playVideo, playVideo ? null : $"Opened {trade.Symbol} in Trade Review + Video.");
    }

    /// <summary>
    /// Clears Trade Review filters so the trade can be found, switches tabs, and selects the
    /// matching filtered record. It reports a status if the trade is outside the global date range.
    /// </summary>
    private void OpenTradeReviewForTrade(TradeRecord trade, bool playVideo, string? status = null)
    {
        ResetFiltersCore();
        ApplyTradeFilters();
        MainTabControl.SelectedItem = TradeReviewTab;
        UpdateMainTabHeaderButtons();

        var matchedTrade = FindMatchingFilteredTrade(trade);
        if (matchedTrade is null)
        {
            StatusText = "That trade is not available in the current global date range.";
            return;
        }

        // When the same trade is already selected, the video list is rebuilt here.
        var tradeChanged = !ReferenceEquals(SelectedTrade, matchedTrade);
        if (tradeChanged)
        {
            SelectedTrade = matchedTrade;
        }
        else
        {
            RefreshVideoMatches();
        }

        if (!string.IsNullOrWhiteSpace(status))
        {
            StatusText = status;
        }

        // Deferred to Background priority so the grid has been shown before scrolling. Playback
        // runs only when the selection did not change.
        Dispatcher.BeginInvoke(new System.Func<System.Threading.Tasks.Task>(async () =>
        {
            TradeReviewGrid?.ScrollIntoView(matchedTrade);
            TradeReviewGrid?.Focus();
            if (playVideo && !tradeChanged)
            {
                await TryPlaySelectedVideoAsync();
            }
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Matches by source file, row number and sheet rather than by reference, so a journal record
    /// finds its counterpart in `FilteredTrades`.
    /// </summary>
    private TradeRecord? FindMatchingFilteredTrade(TradeRecord trade)
    {
        return FilteredTrades.FirstOrDefault(x =>
            string.Equals(x.SourceFile, trade.SourceFile, StringComparison.OrdinalIgnoreCase) &&
            x.SourceRowNumber == trade.SourceRowNumber &&
            string.Equals(x.SourceSheetName, trade.SourceSheetName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Serialises the editor and saves it as the trade's note. Returns false only when the reason
    /// service reports failure; no editor, no dirty flag, or unchanged content all return true.
    /// `silentIfNoChanges` suppresses status messages on both the no-change and success paths.
    /// </summary>
    private bool TryPersistJournalEditorChanges(TradeRecord trade, bool silentIfNoChanges, bool refreshCollections)
    {
        if (JournalPreviewBox is null)
        {
            return true;
        }

        if (!_journalEditorDirty)
        {
            if (!silentIfNoChanges)
            {
                StatusText = "No journal changes to save.";
            }
            return true;
        }

        var serialized = JournalContentSerializer.SerializeDocument(JournalPreviewBox.Document);
        // Content equal to the stored note clears the dirty flag without a write. This covers
        // edits that were typed and then undone.
        if (string.Equals(trade.EntryNote, serialized, StringComparison.Ordinal))
        {
            _journalEditorDirty = false;
            if (!silentIfNoChanges)
            {
                StatusText = "No journal changes to save.";
            }
            return true;
        }

        var saveResult = _reasonService.SaveNote(trade, serialized);
        if (!saveResult.Success)
        {
            StatusText = saveResult.Message;
            return false;
        }

        trade.EntryNote = serialized;
        _journalEditorDirty = false;
        if (SelectedTrade is not null && IsSameTradeIdentity(SelectedTrade, trade))
        {
            RefreshVideoMatches();
            TradeReviewGrid?.Items.Refresh();
        }

        if (refreshCollections)
        {
            // The identity is captured before the rebuild, then used to reselect the saved trade
            // by source file, sheet and row. It falls back to `trade` itself if the trade is no
            // longer listed.
            var selectedJournalIdentity = (trade.SourceFile, trade.SourceSheetName, trade.SourceRowNumber);
            RefreshJournalTrades();
            SelectedJournalTrade = JournalTrades.FirstOrDefault(x =>
                string.Equals(x.SourceFile, selectedJournalIdentity.SourceFile, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(x.SourceSheetName, selectedJournalIdentity.SourceSheetName, StringComparison.OrdinalIgnoreCase) &&
                x.SourceRowNumber == selectedJournalIdentity.SourceRowNumber) ?? trade;
        }
        else
        {
            // Without a full rebuild, the grid is refreshed so row previews reflect the new note.
            JournalTradesGrid?.Items.Refresh();
        }

        if (!silentIfNoChanges)
        {
            StatusText = "Journal saved (" + saveResult.StorageTarget + ").";
        }
        return true;
    }

    /// <summary>
    /// Asks what to do with unsaved journal edits before an action. Yes saves silently and returns
    /// the save result. No discards the edits and reloads the preview for this trade. Cancel
    /// returns false so the caller aborts.
    /// </summary>
    private bool ResolvePendingJournalChanges(TradeRecord trade, string actionDescription, bool refreshCollections)
    {
        if (!_journalEditorDirty)
        {
            return true;
        }

        var answer = MessageBox.Show(
            this,
            "You have unsaved journal changes. Save before " + actionDescription + "?",
            "Unsaved Journal Changes",
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Question);

        if (answer == MessageBoxResult.Cancel)
        {
            return false;
        }

        if (answer == MessageBoxResult.Yes)
        {
            return TryPersistJournalEditorChanges(trade, silentIfNoChanges: true, refreshCollections: refreshCollections);
        }

        _journalEditorDirty = false;
        if (IsSameTradeIdentity(SelectedJournalTrade, trade))
        {
            UpdateJournalPreview();
        }
        return true;
    }

    /// <summary>
    /// Finds the best video for a trade and opens it in a companion player if one is found.
    /// Otherwise the video is opened through the shell's default association, and any start failure
    /// is reported in the status bar.
    /// </summary>
    private void OpenTradeInExternalPlayer(TradeRecord trade)
    {
        if (!ResolvePendingJournalChanges(trade, "opening the video in the external player", refreshCollections: true))
        {
            return;
        }

        var match = FindBestVideoMatchForTrade(trade);
        if (match is null || string.IsNullOrWhiteSpace(match.VideoPath) || !File.Exists(match.VideoPath))
        {
            StatusText = "No matched video found for that trade.";
            return;
        }

        try
        {
            var executablePath = ResolveExternalPlayerExecutablePath();
            ProcessStartInfo startInfo;
            if (!string.IsNullOrWhiteSpace(executablePath) && File.Exists(executablePath))
            {
                // The video path is quoted so paths with spaces arrive as one argument. The
                // working directory is the player's own folder.
                startInfo = new ProcessStartInfo
                {
                    FileName = executablePath,
                    Arguments = $"\"{match.VideoPath}\"",
                    WorkingDirectory = Path.GetDirectoryName(executablePath)!,
                    UseShellExecute = true
                };
            }
            else
            {
                startInfo = new ProcessStartInfo
                {
                    FileName = match.VideoPath,
                    UseShellExecute = true
                };
            }

            Process.Start(startInfo);
            StatusText = "Opened external player: " + Path.GetFileName(match.VideoPath);
        }
        catch (Exception ex)
        {
            StatusText = "Could not open external player: " + ex.Message;
        }
    }

    /// <summary>
    /// Runs the same match and default-pick rules as Trade Review for any trade, independent of the
    /// current selection.
    /// </summary>
    private VideoMatch? FindBestVideoMatchForTrade(TradeRecord trade)
    {
        var matches = _videoMatcher.FindMatches(trade, _allVideos, 100).ToList();
        return ChooseDefaultVideoMatchForTrade(trade, matches);
    }

    /// <summary>
    /// Returns the first existing player executable from a fixed list: beside the app, one folder
    /// up, then in Release and Debug build folders of a sibling project. Returns an empty string
    /// when none exist.
    /// </summary>
    private static string ResolveExternalPlayerExecutablePath()
    {
        var baseDir = AppContext.BaseDirectory;
        var candidates = new[]
        {
            Path.Combine(baseDir, "TradeReviewPlayer.exe"),
            Path.Combine(baseDir, "TradeMetricsPlayer.exe"),
            Path.GetFullPath(Path.Combine(baseDir, "..", "TradeReviewPlayer.exe")),
            Path.GetFullPath(Path.Combine(baseDir, "..", "TradeMetricsPlayer.exe")),
            Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "TradeMetricsPlayer", "bin", "Release", "net8.0-windows", "TradeReviewPlayer.exe")),
            Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "TradeMetricsPlayer", "bin", "Release", "net8.0-windows", "TradeMetricsPlayer.exe")),
            Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "TradeMetricsPlayer", "bin", "Debug", "net8.0-windows", "TradeReviewPlayer.exe")),
            Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "TradeMetricsPlayer", "bin", "Debug", "net8.0-windows", "TradeMetricsPlayer.exe"))
        };

        return candidates.FirstOrDefault(File.Exists) ?? string.Empty;
    }
}
