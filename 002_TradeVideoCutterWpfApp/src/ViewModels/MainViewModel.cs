/*
 * Drives the main window of a tool that turns pasted or imported trade executions into an Excel
 * workbook and one video clip per trade. Each import is parsed and paired, and the result becomes
 * rows in Segments, with non-filled orders added unchecked. Validation, export and cutting all
 * read the grid, not the parse result. A video's recording start time comes from manual text, the
 * file name, ffprobe metadata or a prompt. RunAsync plans segments across one or more videos, asks
 * how to treat trades outside them, writes the workbook into a session folder, cuts clips with
 * ffmpeg into winner and failed folders, then keeps, moves or recycles the sources. Run and Export
 * both need the computed result kept from the last import.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text;
using TradeVideoCutter.Core.Models;
using TradeVideoCutter.Core.Services;
using TradeVideoCutter.WpfApp.Dialogs;
using TradeVideoCutter.WpfApp.Utils;

namespace TradeVideoCutter.WpfApp.ViewModels;

/// <summary>
/// All state lives here and is changed on the UI thread. The _lastParse and _computed fields are
/// replaced together by each import. _sessionDate is replaced on each valid video selection.
/// </summary>
public sealed class MainViewModel : ObservableObject
{
    /// <summary>
    /// The setting is saved by member name through ToString and read back by name. Renaming a
    /// member makes an older saved value fall back to MoveToOutput, while changing the numbers has
    /// no effect on storage.
    /// </summary>
    private enum SourceVideoHandling
    {
        /// <summary>
        /// Leaves the source file where it is. This is also the fallback when the currently
        /// selected option is unchecked.
        /// </summary>
        KeepOriginal = 0,
        MoveToOutput = 1,
        RecycleOriginal = 2
    }

    /// <summary>
    /// Holds one video taking part in a run. OriginalPath stays fixed, so duplicate picks can be
    /// detected. WorkingPath follows the file if it is moved into the session folder.
    /// </summary>
    private sealed class VideoRunSource
    {
        public VideoRunSource(
            string videoPath,
            TimeSpan recordingStart,
            TimeSpan? duration,
            string startSourceDescription)
        {
            // The path is normalised to a full path, so the duplicate check in RunAsync compares
            // like with like. For example, a relative path and an absolute path to the same file
            // become equal.
            OriginalPath = Path.GetFullPath(videoPath);
            // Starts equal to OriginalPath. It changes only when MoveOriginalToOutputFolder
            // relocates the file before cutting.
            WorkingPath = OriginalPath;
            RecordingStart = recordingStart;
            Duration = duration;
            // A blank description becomes "unknown", so the "Added source video" log line never
            // shows an empty source.
            StartSourceDescription = string.IsNullOrWhiteSpace(startSourceDescription) ? "unknown" : startSourceDescription;
        }

        public string OriginalPath { get; }
        public string WorkingPath { get; set; }
        public TimeSpan RecordingStart { get; }
        /// <summary>
        /// Stays null when ffprobe could not report a duration. In that case the planner gets no
        /// end time for this video.
        /// </summary>
        public TimeSpan? Duration { get; }
        public string StartSourceDescription { get; }
        /// <summary>
        /// Reads from WorkingPath, so after a move the log shows the file name in its new location.
        /// </summary>
        public string DisplayName => Path.GetFileName(WorkingPath);
    }

    private readonly PasteParser _parser = new();
    private readonly SegmentBuilder _segmentBuilder = new();
    private readonly TradeMetricsCalculator _tradeCalc = new();
    private readonly Validator _validator = new();
    private readonly ExcelExporter _excelExporter = new();
    private readonly FfmpegRunner _ffmpeg = new();

    /// <summary>
    /// Set by each import and read by CurrentNonExecutedRows. Until the first import it is null,
    /// and no non-executed rows are exported.
    /// </summary>
    private ParseResult? _lastParse;
    /// <summary>
    /// The computed trade pairs and warnings from the last import. Run and Export both refuse to
    /// proceed while it is null, because the workbook is built from it.
    /// </summary>
    private ComputedTradesResult? _computed;
    /// <summary>
    /// The date parsed from the video file name, if any. When it is null, BuildSessionFolderPath
    /// uses today's date for the session folder name.
    /// </summary>
    private DateTime? _sessionDate;

    /// <summary>
    /// The editable grid bound to the window. Only rows with Include set, and with entry and exit
    /// text that parses, reach validation, export and cutting.
    /// </summary>
    public ObservableCollection<SegmentRow> Segments { get; } = new();

    private string _videoPath = "";
    public string VideoPath
    {
        get => _videoPath;
        set
        {
            // The side effects run only when SetProperty reports a real change. Re-selecting the
            // same path does not re-detect the start time.
            if (SetProperty(ref _videoPath, value))
                OnVideoPathChanged();
        }
    }

    private string _outputDirectory = "";
    public string OutputDirectory
    {
        get => _outputDirectory;
        set => SetProperty(ref _outputDirectory, value);
    }

    private string _recordingStartTimeText = "";
    public string RecordingStartTimeText
    {
        get => _recordingStartTimeText;
        set => SetProperty(ref _recordingStartTimeText, value);
    }

    /// <summary>
    /// Used only when rows are created at import time. Changing it later leaves the existing rows'
    /// PreSeconds untouched.
    /// </summary>
    private int _defaultPreSeconds = 60;
    public int DefaultPreSeconds
    {
        get => _defaultPreSeconds;
        set
        {
            // Each change is persisted at once, together with the other two saved settings.
            if (SetProperty(ref _defaultPreSeconds, value))
                SaveSettings();
        }
    }

    private int _defaultPostSeconds = 60;
    public int DefaultPostSeconds
    {
        get => _defaultPostSeconds;
        set
        {
            if (SetProperty(ref _defaultPostSeconds, value))
                SaveSettings();
        }
    }

    /// <summary>
    /// These three flags act as one radio group over _sourceVideoHandling. Each getter compares
    /// against the single field, so exactly one of them reads true at any time.
    /// </summary>
    public bool KeepOriginalVideo
    {
        get => _sourceVideoHandling == SourceVideoHandling.KeepOriginal;
        set => SetSourceVideoHandling(SourceVideoHandling.KeepOriginal, value);
    }

    public bool MoveOriginalVideo
    {
        get => _sourceVideoHandling == SourceVideoHandling.MoveToOutput;
        set => SetSourceVideoHandling(SourceVideoHandling.MoveToOutput, value);
    }

    public bool RecycleOriginalVideo
    {
        get => _sourceVideoHandling == SourceVideoHandling.RecycleOriginal;
        set => SetSourceVideoHandling(SourceVideoHandling.RecycleOriginal, value);
    }

    /// <summary>
    /// When true, clips are first cut without re-encoding, and a failed cut is retried once with
    /// re-encoding. This flag is not written by SaveSettings.
    /// </summary>
    private bool _preferStreamCopy = true;
    public bool PreferStreamCopy
    {
        get => _preferStreamCopy;
        set => SetProperty(ref _preferStreamCopy, value);
    }

    /// <summary>
    /// The constructor overwrites this initial value with the saved setting.
    /// </summary>
    private SourceVideoHandling _sourceVideoHandling = SourceVideoHandling.MoveToOutput;

    private string _statusText = "Paste trades, choose a video, then Run.";
    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    private string _logText = "";
    public string LogText
    {
        get => _logText;
        set => SetProperty(ref _logText, value);
    }

    public RelayCommand PasteTradesCommand { get; }
    public RelayCommand BrowseTradesCommand { get; }
    public RelayCommand BrowseVideoCommand { get; }
    public RelayCommand BrowseOutputCommand { get; }
    public RelayCommand ValidateCommand { get; }
    public RelayCommand ExportExcelCommand { get; }
    public RelayCommand RunCommand { get; }
    public RelayCommand ClearLogCommand { get; }

    public MainViewModel()
    {
        // Saved values go straight into the backing fields rather than through the properties.
        // Going through the properties would trigger SaveSettings and write back during
        // construction.
        var settings = Services.SettingsStore.Load();
        _defaultPreSeconds = settings.DefaultPreSeconds;
        _defaultPostSeconds = settings.DefaultPostSeconds;
        // A missing or unrecognised stored value gives MoveToOutput. See ParseSourceVideoHandling.
        _sourceVideoHandling = ParseSourceVideoHandling(settings.SourceVideoAction);

        PasteTradesCommand = new RelayCommand(PasteTrades);
        BrowseTradesCommand = new RelayCommand(BrowseTrades);
        BrowseVideoCommand = new RelayCommand(BrowseVideo);
        BrowseOutputCommand = new RelayCommand(BrowseOutput);
        ValidateCommand = new RelayCommand(Validate);
        ExportExcelCommand = new RelayCommand(ExportExcel);
        // Exceptions are caught inside RunAsync, which shows them in a message box, so the command
        // lambda does not need to handle them.
        RunCommand = new RelayCommand(async () => await RunAsync());
        ClearLogCommand = new RelayCommand(() => { LogText = ""; });
    }

    private void AppendLog(string line)
    {
        // The whole log string is reassigned for each line, so every line raises one property
        // change for the bound text box.
        LogText += line + Environment.NewLine;
    }

    private void SaveSettings()
    {
        // Writes all three settings together, whichever one changed.
        Services.SettingsStore.Save(new Services.AppSettings
        {
            DefaultPreSeconds = DefaultPreSeconds,
            DefaultPostSeconds = DefaultPostSeconds,
            SourceVideoAction = _sourceVideoHandling.ToString()
        });
    }

    private static SourceVideoHandling ParseSourceVideoHandling(string? sourceVideoAction)
    {
        // Matching ignores case, so a stored value of "recycleoriginal" still gives
        // RecycleOriginal.
        if (Enum.TryParse<SourceVideoHandling>(sourceVideoAction, ignoreCase: true, out var mode))
            return mode;

        // The same default as the field initialiser, used when the stored value is null, empty or
        // unknown.
        return SourceVideoHandling.MoveToOutput;
    }

    /// <summary>
    /// Handles checkbox or radio writes for one option. Checking an option selects it. Unchecking
    /// an option that is not selected does nothing. If an uncheck for the current mode arrives
    /// before the check for a new one, the mode passes through KeepOriginal and settings are saved
    /// twice.
    /// </summary>
    private void SetSourceVideoHandling(SourceVideoHandling mode, bool isChecked)
    {
        if (!isChecked)
        {
            // Unchecking the selected option falls back to keeping the original video.
            if (_sourceVideoHandling == mode)
            {
                _sourceVideoHandling = SourceVideoHandling.KeepOriginal;
                RaisePropertyChanged(nameof(KeepOriginalVideo));
                RaisePropertyChanged(nameof(MoveOriginalVideo));
                RaisePropertyChanged(nameof(RecycleOriginalVideo));
                SaveSettings();
            }

            return;
        }

        // Checking the option that is already selected raises nothing and saves nothing.
        if (_sourceVideoHandling == mode)
            return;

        _sourceVideoHandling = mode;
        // All three flags are raised because a change of mode flips two of them at once: one
        // option turns off and another turns on.
        RaisePropertyChanged(nameof(KeepOriginalVideo));
        RaisePropertyChanged(nameof(MoveOriginalVideo));
        RaisePropertyChanged(nameof(RecycleOriginalVideo));
        SaveSettings();
    }

    /// <summary>
    /// Runs after a new, existing video path is set. It fills in the output folder if blank,
    /// records the session date, and tries to detect the start time, first from the file name and
    /// then from metadata.
    /// </summary>
    private void OnVideoPathChanged()
    {
        // A blank path or a missing file leaves every other field as it was, including any start
        // time already typed in.
        if (string.IsNullOrWhiteSpace(VideoPath) || !File.Exists(VideoPath))
            return;

        // If output folder is empty, default to the selected video folder.
        if (string.IsNullOrWhiteSpace(OutputDirectory))
        {
            var dir = Path.GetDirectoryName(VideoPath);
            if (!string.IsNullOrWhiteSpace(dir))
                OutputDirectory = dir!;
        }

        // Replaced on every valid selection, so a file name without a date clears a date taken
        // from an earlier video.
        _sessionDate = VideoNameUtil.TryExtractSessionDateFromFileName(VideoPath);

        var startFromName = VideoNameUtil.TryExtractRecordingStartTimeFromFileName(VideoPath);
        if (startFromName.HasValue)
        {
            // Overwrites any start time already typed by the user. The file name wins over
            // metadata and stops the search here.
            RecordingStartTimeText = startFromName.Value.ToString();
            StatusText = "Recording start time auto-detected from filename.";
            return;
        }

        // If ffprobe is absent, the metadata lookup is expected to fail, and the fallback status
        // message below is shown.
        var ffprobe = GetFfprobePath();
        if (VideoMetadataUtil.TryExtractRecordingStartTimeFromMetadata(ffprobe, VideoPath, out var metadataStart, out var source))
        {
            RecordingStartTimeText = metadataStart.ToString();
            StatusText = $"Recording start time auto-detected from metadata ({source ?? "unknown tag"}).";
            return;
        }

        // The text box is left unchanged here, so a value typed earlier stays.
        StatusText = "Recording start time not found in filename/metadata. Enter it if your trades are clock-times.";
    }

    private void PasteTrades()
    {
        try
        {
            // Parse errors and clipboard errors both land in the catch block below. The catch
            // shows the message and logs the full exception.
            var raw = System.Windows.Clipboard.GetText();
            ImportTradesFromRaw(raw, "clipboard");
        }
        catch (Exception ex)
        {
            StatusText = "Paste failed.";
            AppendLog(ex.ToString());
            System.Windows.MessageBox.Show(ex.Message, "Paste failed", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Public entry point for importing a file. A missing file is raised as an exception so that it
    /// goes through the same status, log and message-box path as a parse failure.
    /// </summary>
    public void ImportTradesFromFile(string path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                throw new FileNotFoundException("Trade import file was not found.", path);

            var parsed = _parser.ParseFile(path);
            ImportParsedTrades(parsed, Path.GetFileName(path));
        }
        catch (Exception ex)
        {
            StatusText = "Trade import failed.";
            AppendLog(ex.ToString());
            System.Windows.MessageBox.Show(ex.Message, "Trade import failed", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    private void ImportTradesFromRaw(string raw, string sourceLabel)
    {
        var parsed = _parser.Parse(raw);
        ImportParsedTrades(parsed, sourceLabel);
    }

    /// <summary>
    /// Replaces the previous import completely. The grid is cleared, the trade result is recomputed
    /// from every parsed event, and the rows are rebuilt: suggested segments come first and are
    /// checked, followed by non-filled orders, which are unchecked.
    /// </summary>
    private void ImportParsedTrades(ParseResult parsed, string sourceLabel)
    {
        _lastParse = parsed;
        // Cleared before the rows are rebuilt, so manual edits made to rows from the previous
        // import are lost.
        Segments.Clear();

        // All events go into the calculation, including non-filled ones. The pairs it returns
        // decide which of the two branches below supplies the suggested segments.
        _computed = _tradeCalc.Compute(_lastParse.Events);

        IReadOnlyList<CutSegment> suggested;
        // Paired trades are preferred. Without any, each executed event is segmented on its own,
        // with cancelled, rejected, expired and void rows filtered out first.
        if (_computed.TradePairs.Count > 0)
        {
            suggested = _computed.TradePairs
                .Select(p => new CutSegment(
                    TradeNumber: p.TradeNumber,
                    Symbol: p.Symbol,
                    EntryTime: p.EntryTime,
                    ExitTime: p.ExitTime,
                    PreSeconds: DefaultPreSeconds,
                    PostSeconds: DefaultPostSeconds,
                    TotalPnl: p.TotalPnl,
                    ResultTag: p.ResultTag ?? "",
                    Notes: ""))
                .ToList();
        }
        else
        {
            // Only events whose status is not cancelled, rejected, expired or void reach the
            // segment builder. Events without any status value count as executed.
            List<TradeEvent> executed = _lastParse.Events
                .Where(e => !IsNonExecutedEvent(e))
                .ToList();
            suggested = _segmentBuilder.BuildSegments(executed, DefaultPreSeconds, DefaultPostSeconds);
        }

        var rows = new List<(CutSegment Segment, bool Include)>();
        // Every suggested segment starts out included, so it will be cut unless the user unchecks
        // it.
        rows.AddRange(suggested.Select(s => (s, true)));

        // Non-filled rows are numbered right after the number of suggested rows. For example, with
        // 3 suggested rows and 2 cancellations, the cancellations become trades 4 and 5.
        var nonExecutedSegments = BuildNonExecutedSegments(_lastParse.Events, startTradeNumber: rows.Count + 1, DefaultPreSeconds, DefaultPostSeconds);
        rows.AddRange(nonExecutedSegments.Select(s => (s, false)));

        foreach (var (s, include) in rows)
        {
            // Times are written as TimeSpan text, and P&L is written with two decimals using the
            // invariant culture, so -12.5 becomes "-12.50". CurrentSegmentsFromGrid parses these
            // strings back. A null P&L becomes an empty cell.
            Segments.Add(new SegmentRow
            {
                Include = include,
                TradeNumber = s.TradeNumber,
                Symbol = s.Symbol,
                EntryTimeText = s.EntryTime.ToString(),
                ExitTimeText = s.ExitTime.ToString(),
                PreSeconds = s.PreSeconds,
                PostSeconds = s.PostSeconds,
                TotalPnlText = s.TotalPnl?.ToString("0.00", CultureInfo.InvariantCulture) ?? "",
                ResultTag = s.ResultTag,
                Notes = s.Notes
            });
        }

        // Parse warnings and computation warnings are merged only to decide whether warnings
        // exist. The status line just says "Warnings present."
        var msgs = _lastParse.Warnings.ToList();
        if (_computed != null) msgs.AddRange(_computed.Warnings);

        // Keep status line concise; put details into log
        var compact = new StringBuilder();
        foreach (var issue in msgs.Take(8))
            compact.AppendLine("• " + issue);
        if (msgs.Count > 8) compact.AppendLine($"• ...and {msgs.Count - 8} more");

        // With zero parsed events, the status shows the format hint instead of counts. The segment
        // count includes the unchecked non-filled rows.
        StatusText = _lastParse.Events.Count == 0
            ? $"No trades parsed from {sourceLabel}. Check format."
            : $"Imported {_lastParse.Events.Count} trade rows from {sourceLabel} → {Segments.Count} segments ({nonExecutedSegments.Count} rejected/cancelled unchecked)."
              + (compact.Length > 0 ? " Warnings present." : "");

        // The log receives each warning group capped at 8 lines, with a count of the rest, and
        // only when at least one warning exists.
        if (compact.Length > 0)
        {
            AppendLog("Import source: " + sourceLabel);
            if (_lastParse.Warnings.Count > 0)
            {
                AppendLog("Parse warnings:");
                foreach (var issue in _lastParse.Warnings.Take(8))
                    AppendLog("• " + issue);
                if (_lastParse.Warnings.Count > 8)
                    AppendLog($"• ...and {_lastParse.Warnings.Count - 8} more");
            }

            if (_computed != null && _computed.Warnings.Count > 0)
            {
                AppendLog("Trade computation warnings:");
                foreach (var issue in _computed.Warnings.Take(8))
                    AppendLog("• " + issue);
                if (_computed.Warnings.Count > 8)
                    AppendLog($"• ...and {_computed.Warnings.Count - 8} more");
            }
        }
    }

    private void BrowseVideo()
    {
        // Choosing a file sets VideoPath, which triggers start-time detection through the property
        // setter.
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Select recording video",
            Filter = "Video files|*.mp4;*.mkv;*.mov;*.avi;*.wmv|All files|*.*"
        };

        if (dlg.ShowDialog() == true)
            VideoPath = dlg.FileName;
    }

    private void BrowseTrades()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Import trade executions",
            Filter = "Trade files|*.xlsx;*.csv;*.tsv;*.txt|Excel workbooks|*.xlsx|Text trade files|*.csv;*.tsv;*.txt|All files|*.*"
        };

        // File import and clipboard paste end up in the same import path.
        if (dlg.ShowDialog() == true)
            ImportTradesFromFile(dlg.FileName);
    }

    private void BrowseOutput()
    {
        // A cancelled picker returns null, and the current output folder is kept.
        var folder = PickFolder("Select output folder");
        if (!string.IsNullOrWhiteSpace(folder))
            OutputDirectory = folder!;
    }

    /// <summary>
    /// Converts the grid back into segments. Unchecked rows, and rows whose entry or exit text does
    /// not parse, are skipped silently, so they are never validated, exported or cut.
    /// </summary>
    private IReadOnlyList<CutSegment> CurrentSegmentsFromGrid()
    {
        var list = new List<CutSegment>();

        foreach (var row in Segments)
        {
            if (!row.Include) continue;

            // Both times must parse. If either fails, the whole row is dropped; it is not reported
            // as a validation issue.
            if (!TimeParsing.TryParseTimeToken(row.EntryTimeText, out var entry)) continue;
            if (!TimeParsing.TryParseTimeToken(row.ExitTimeText, out var exit)) continue;

            decimal? pnl = null;
            // The grid writes P&L invariant, and "$" and "," are removed before the invariant parse,
            // so "$1,234.50" becomes 1234.50 under any culture. Anything else that fails to parse
            // leaves the PnL null.
            if (decimal.TryParse((row.TotalPnlText ?? "").Replace("$", "").Replace(",", ""), NumberStyles.Number, CultureInfo.InvariantCulture, out var p))
                pnl = p;

            list.Add(new CutSegment(
                TradeNumber: row.TradeNumber,
                Symbol: (row.Symbol ?? "").Trim().ToUpperInvariant(),
                EntryTime: entry,
                ExitTime: exit,
                PreSeconds: row.PreSeconds,
                PostSeconds: row.PostSeconds,
                TotalPnl: pnl,
                ResultTag: string.IsNullOrWhiteSpace(row.ResultTag) ? "" : row.ResultTag,
                Notes: row.Notes ?? ""
            ));
        }

        return list;
    }

    /// <summary>
    /// Builds the list of non-filled orders for the workbook directly from the last parse,
    /// independent of which grid rows are checked. The list is ordered by time, then by symbol
    /// ignoring case.
    /// </summary>
    private IReadOnlyList<NonExecutedTradeRow> CurrentNonExecutedRows()
    {
        if (_lastParse == null || _lastParse.Events.Count == 0)
            return Array.Empty<NonExecutedTradeRow>();

        return _lastParse.Events
            .Where(IsNonExecutedEvent)
            .OrderBy(e => e.TimeOfDay)
            .ThenBy(e => e.Symbol, StringComparer.OrdinalIgnoreCase)
            .Select(e => new NonExecutedTradeRow(e.TimeOfDay, e.Symbol, e.Price, e.Quantity))
            .ToList();
    }

    /// <summary>
    /// Turns each non-filled event into a one-second segment, in time order, numbered from
    /// startTradeNumber. Its result tag is the event's own status text, or "Rejected/Cancelled"
    /// when that text is blank.
    /// </summary>
    private static IReadOnlyList<CutSegment> BuildNonExecutedSegments(
        IReadOnlyList<TradeEvent> events,
        int startTradeNumber,
        int defaultPreSeconds,
        int defaultPostSeconds)
    {
        int next = startTradeNumber;
        var rows = new List<CutSegment>();

        foreach (var ev in events.Where(IsNonExecutedEvent).OrderBy(e => e.TimeOfDay))
        {
            string status = TryGetStatus(ev, out var raw) && !string.IsNullOrWhiteSpace(raw)
                ? raw
                : "Rejected/Cancelled";

            rows.Add(new CutSegment(
                TradeNumber: next++,
                Symbol: ev.Symbol,
                EntryTime: ev.TimeOfDay,
                ExitTime: ev.TimeOfDay.Add(TimeSpan.FromSeconds(1)),
                PreSeconds: defaultPreSeconds,
                PostSeconds: defaultPostSeconds,
                TotalPnl: null,
                ResultTag: status,
                Notes: $"Non-filled order ({status}). Unchecked by default."
            ));
        }

        return rows;
    }

    /// <summary>
    /// An event without a status value is treated as executed.
    /// </summary>
    private static bool IsNonExecutedEvent(TradeEvent e)
    {
        return TryGetStatus(e, out var status) && IsNonExecutedStatus(status);
    }

    /// <summary>
    /// Scans the event's extra columns in enumeration order. The first key containing "status" in
    /// any case, such as "Order Status", whose value is not blank supplies the trimmed status.
    /// </summary>
    private static bool TryGetStatus(TradeEvent e, out string status)
    {
        status = "";
        // Events with no extra columns have no status, so they count as executed everywhere in
        // this class.
        if (e.Extra == null || e.Extra.Count == 0) return false;

        foreach (var kv in e.Extra)
        {
            if (kv.Key.Contains("status", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(kv.Value))
            {
                status = kv.Value.Trim();
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// This is a substring test over the parser's four words, so "Cancelled", "PartialCancel",
    /// "Rejected", "Expired" and "Voided" all count as non-executed.
    /// </summary>
    private static bool IsNonExecutedStatus(string status)
    {
        // A blank status is never treated as non-executed.
        if (string.IsNullOrWhiteSpace(status)) return false;
        return status.IndexOf("cancel", StringComparison.OrdinalIgnoreCase) >= 0
            || status.IndexOf("reject", StringComparison.OrdinalIgnoreCase) >= 0
            || status.IndexOf("expired", StringComparison.OrdinalIgnoreCase) >= 0
            || status.IndexOf("void", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Validates only the included, parseable grid rows. Issues go to the log and to a warning box,
    /// each formatted as "[severity] Trade N: message", with "?" when no trade number is attached.
    /// </summary>
    private void Validate()
    {
        var segments = CurrentSegmentsFromGrid();
        var issues = _validator.Validate(segments);
        if (issues.Count == 0)
        {
            StatusText = "Validation OK.";
            return;
        }

        StatusText = $"Validation: {issues.Count} issue(s).";
        AppendLog("Validation issues:");
        foreach (var i in issues)
            AppendLog($"[{i.Severity}] Trade {i.TradeNumber?.ToString() ?? "?"}: {i.Message}");

        System.Windows.MessageBox.Show(string.Join(Environment.NewLine, issues.Select(i => $"[{i.Severity}] Trade {i.TradeNumber?.ToString() ?? "?"}: {i.Message}")),
            "Validation issues", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
    }

    /// <summary>
    /// Writes only the workbook into the session folder. The checks run in a fixed order: output
    /// folder, then segments, then import. Each check stops with an information box.
    /// </summary>
    private void ExportExcel()
    {
        try
        {
            if (string.IsNullOrWhiteSpace(OutputDirectory))
            {
                System.Windows.MessageBox.Show("Choose an output folder first.", "Output folder required", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            var segments = CurrentSegmentsFromGrid();
            if (segments.Count == 0)
            {
                System.Windows.MessageBox.Show("No segments to export.", "Nothing to export", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            if (_computed == null)
            {
                System.Windows.MessageBox.Show("Paste trades first (so the app can compute P&L and build the workbook).", "Paste required", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            // The session folder is created if missing. An existing folder is reused, and the
            // workbook path inside it is the same on each export.
            var sessionFolder = BuildSessionFolderPath();
            Directory.CreateDirectory(sessionFolder);

            var excelPath = BuildExcelPath(sessionFolder);

            // Receives the included grid segments and the non-filled orders from the last parse.
            // These are two separate inputs, so unchecked non-filled rows still appear in the
            // workbook.
            _excelExporter.Export(excelPath, _computed, segments, CurrentNonExecutedRows());

            StatusText = "Excel exported.";
            AppendLog("Wrote: " + excelPath);
        }
        catch (Exception ex)
        {
            AppendLog(ex.ToString());
            System.Windows.MessageBox.Show(ex.Message, "Export failed", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Combines the output folder, or the Desktop when the output folder is blank, with a name
    /// built from the session date. Today's date is used when no date was found in the video name.
    /// </summary>
    private string BuildSessionFolderPath()
    {
        var baseDir = string.IsNullOrWhiteSpace(OutputDirectory)
            ? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
            : OutputDirectory;

        // Both callers check OutputDirectory first, so for them the folder name depends only on
        // the date.
        var folderName = VideoNameUtil.BuildSessionFolderName(_sessionDate ?? DateTime.Today);
        return Path.Combine(baseDir, folderName);
    }

    /// <summary>
    /// Names the workbook after the session folder's last path segment. A folder "Session A" gives
    /// "Trades Session A.xlsx" inside that folder. Trailing separators are trimmed first, so
    /// "Session A\" behaves the same.
    /// </summary>
    private static string BuildExcelPath(string sessionFolder)
    {
        var sessionLabel = Path.GetFileName(Path.GetFullPath(sessionFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        // A root path has no last segment, and the label then falls back to "Session".
        if (string.IsNullOrWhiteSpace(sessionLabel))
            sessionLabel = "Session";

        var safeLabel = SanitizeFileName(sessionLabel);
        return Path.Combine(sessionFolder, "Trades " + safeLabel + ".xlsx");
    }

    /// <summary>
    /// Replaces each character that is invalid in a Windows file name with '_', keeping the length
    /// unchanged.
    /// </summary>
    private static string SanitizeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder(name.Length);
        foreach (var ch in name)
            sb.Append(invalid.Contains(ch) ? '_' : ch);
        return sb.ToString();
    }

    /// <summary>
    /// Uses a file-open dialog as a folder picker. File-existence checks are off and a dummy file
    /// name is pre-filled, so the user can confirm while inside a folder. The folder is the
    /// directory part of the returned path. Cancel gives null.
    /// </summary>
    private static string? PickFolder(string title)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = title,
            CheckFileExists = false,
            CheckPathExists = true,
            ValidateNames = false,
            FileName = "Select Folder"
        };

        if (dlg.ShowDialog() != true)
            return null;

        var folder = Path.GetDirectoryName(dlg.FileName);
        return string.IsNullOrWhiteSpace(folder) ? null : folder!;
    }

    /// <summary>
    /// Lets the user pick several videos. Blank paths and paths that no longer exist are dropped,
    /// and repeats are removed ignoring case. Cancel gives an empty list.
    /// </summary>
    private static IReadOnlyList<string> PickAdditionalVideos()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Select additional recording video(s)",
            Filter = "Video files|*.mp4;*.mkv;*.mov;*.avi;*.wmv|All files|*.*",
            Multiselect = true
        };

        if (dlg.ShowDialog() != true)
            return Array.Empty<string>();

        return dlg.FileNames
            .Where(p => !string.IsNullOrWhiteSpace(p) && File.Exists(p))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Finds a video's start time in a fixed order: the manual text, the file name, ffprobe
    /// metadata, and finally, only when prompting is allowed, an input box. sourceDescription
    /// records which of these succeeded, for the log.
    /// </summary>
    private bool TryResolveRecordingStartForVideo(
        string videoPath,
        string ffprobePath,
        string? preferredManualText,
        bool promptForManualOnFailure,
        out TimeSpan recordingStart,
        out string sourceDescription)
    {
        sourceDescription = "";
        recordingStart = default;

        // Manual text wins over everything else. Text that does not parse falls through silently
        // to the automatic sources.
        if (!string.IsNullOrWhiteSpace(preferredManualText) &&
            TimeParsing.TryParseTimeToken(preferredManualText, out var manualStart))
        {
            recordingStart = manualStart;
            sourceDescription = "manual input";
            return true;
        }

        var fromName = VideoNameUtil.TryExtractRecordingStartTimeFromFileName(videoPath);
        if (fromName.HasValue)
        {
            recordingStart = fromName.Value;
            sourceDescription = "filename";
            return true;
        }

        if (VideoMetadataUtil.TryExtractRecordingStartTimeFromMetadata(ffprobePath, videoPath, out var metadataStart, out var source))
        {
            recordingStart = metadataStart;
            sourceDescription = $"metadata ({source ?? "unknown tag"})";
            return true;
        }

        // The primary video is resolved with prompting off, so its failure shows the "Start time
        // required" warning in RunAsync instead of an input box.
        if (!promptForManualOnFailure)
            return false;

        var input = Microsoft.VisualBasic.Interaction.InputBox(
            $"Recording start time could not be auto-detected for:{Environment.NewLine}{videoPath}{Environment.NewLine}{Environment.NewLine}Enter start time (HH:MM or HH:MM:SS), or leave blank to cancel.",
            "Start time required",
            "");

        // A blank or unparseable answer counts as a cancel, and the caller skips that video.
        if (!string.IsNullOrWhiteSpace(input) && TimeParsing.TryParseTimeToken(input, out var manualPromptStart))
        {
            recordingStart = manualPromptStart;
            sourceDescription = "manual prompt";
            return true;
        }

        return false;
    }

    /// <summary>
    /// Wraps start-time resolution for one video and adds its duration. Only a missing file or an
    /// unresolved start time makes it fail; a missing duration is logged and the video is kept.
    /// </summary>
    private bool TryBuildVideoRunSource(
        string videoPath,
        string ffprobePath,
        string? preferredManualStart,
        bool promptForManualOnFailure,
        out VideoRunSource? source)
    {
        source = null;
        if (string.IsNullOrWhiteSpace(videoPath) || !File.Exists(videoPath))
            return false;

        if (!TryResolveRecordingStartForVideo(
                videoPath,
                ffprobePath,
                preferredManualStart,
                promptForManualOnFailure,
                out var recordingStart,
                out var startSource))
        {
            return false;
        }

        TimeSpan? duration = null;
        if (VideoMetadataUtil.TryExtractDurationFromMetadata(ffprobePath, videoPath, out var mediaDuration))
            duration = mediaDuration;
        else
            AppendLog($"Could not read duration for video '{Path.GetFileName(videoPath)}'. End-of-video detection may be limited.");

        source = new VideoRunSource(videoPath, recordingStart, duration, startSource);
        return true;
    }

    /// <summary>
    /// Builds the Yes/No/Cancel text for segments no video covers. It is only called when there is
    /// at least one such segment, because First and Last throw on an empty list.
    /// </summary>
    private static string BuildOutOfRangePrompt(IReadOnlyList<CutSegment> segments, int sourceCount)
    {
        // The range runs from the earliest entry to the latest exit among the uncovered segments.
        // For example, entries at 09:40 and 15:10 with the later exit at 15:12 show "09:40:00 to
        // 15:12:00".
        var firstEntry = segments.OrderBy(s => s.EntryTime).First().EntryTime;
        var lastExit = segments.OrderBy(s => s.ExitTime).Last().ExitTime;
        var sourceLabel = sourceCount == 1 ? "video" : "videos";

        return $"{segments.Count} trade segment(s) are outside the selected {sourceLabel}.{Environment.NewLine}{Environment.NewLine}" +
               $"Out-of-range trade times: {firstEntry:hh\\:mm\\:ss} to {lastExit:hh\\:mm\\:ss}.{Environment.NewLine}{Environment.NewLine}" +
               "Yes: Add another video now and cut those trades too." + Environment.NewLine +
               "No: Those trades were already cut earlier (choose existing session folder)." + Environment.NewLine +
               "Cancel: Continue and skip clips for those trades (missing/not recorded).";
    }

    /// <summary>
    /// Moves the source video into the session folder and returns its new path. That path is stored
    /// in WorkingPath, so the cutting step reads from the moved file.
    /// </summary>
    private string MoveOriginalToOutputFolder(string sourcePath, string sessionFolder)
    {
        var sourceFull = Path.GetFullPath(sourcePath);
        var desiredPath = Path.GetFullPath(Path.Combine(sessionFolder, Path.GetFileName(sourcePath)));

        // Full paths are compared ignoring case. A video already inside the session folder is left
        // alone and no rename happens.
        if (string.Equals(sourceFull, desiredPath, StringComparison.OrdinalIgnoreCase))
        {
            AppendLog("Original video already in session folder: " + desiredPath);
            return desiredPath;
        }

        // A different file with the same name is never overwritten. The video gets a numbered name
        // instead.
        var targetPath = File.Exists(desiredPath)
            ? BuildUniquePath(sessionFolder, Path.GetFileNameWithoutExtension(sourcePath), Path.GetExtension(sourcePath))
            : desiredPath;

        try
        {
            File.Move(sourceFull, targetPath);
        }
        catch (IOException)
        {
            // Fallback for cross-volume moves.
            File.Copy(sourceFull, targetPath, overwrite: false);
            // Runs only after the copy succeeds. If the copy throws, the source is kept and the
            // exception reaches RunAsync's catch block.
            File.Delete(sourceFull);
        }

        AppendLog("Moved original video to output folder: " + targetPath);
        return targetPath;
    }

    /// <summary>
    /// Probes "name (1).ext", then "name (2).ext", and so on, returning the first name not present.
    /// If "clip.mp4" and "clip (1).mp4" both exist, it returns "clip (2).mp4".
    /// </summary>
    private static string BuildUniquePath(string directory, string fileNameWithoutExtension, string extension)
    {
        int idx = 1;
        while (true)
        {
            var candidate = Path.Combine(directory, $"{fileNameWithoutExtension} ({idx}){extension}");
            if (!File.Exists(candidate))
                return candidate;
            idx++;
        }
    }

    /// <summary>
    /// Sends the file to the Recycle Bin through the VisualBasic file API, showing only error
    /// dialogs. A file that is already gone is logged and skipped, not treated as an error.
    /// </summary>
    private void RecycleVideo(string sourcePath)
    {
        if (!File.Exists(sourcePath))
        {
            AppendLog("Source video already missing; nothing to recycle: " + sourcePath);
            return;
        }

        Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(
            sourcePath,
            Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
            Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);

        AppendLog("Moved original video to Recycle Bin: " + sourcePath);
    }

    /// <summary>
    /// The whole run. It checks inputs and ffmpeg, resolves the primary video, settles every
    /// segment that lies outside the known videos, creates the session folder, handles the source
    /// files, writes the workbook, cuts clips one by one and reports the totals. Any exception ends
    /// the run with a "Run failed" box.
    /// </summary>
    private async Task RunAsync()
    {
        try
        {
            if (string.IsNullOrWhiteSpace(VideoPath) || !File.Exists(VideoPath))
            {
                System.Windows.MessageBox.Show("Please select an input video.", "Video required", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            if (string.IsNullOrWhiteSpace(OutputDirectory))
            {
                System.Windows.MessageBox.Show("Please select an output folder.", "Output folder required", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            var segments = CurrentSegmentsFromGrid();
            if (segments.Count == 0)
            {
                System.Windows.MessageBox.Show("No segments to cut.", "Nothing to do", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            // Ensure trade pairing exists for Excel
            if (_computed == null)
            {
                System.Windows.MessageBox.Show("Paste trades first (so the app can compute P&L and build the workbook).", "Paste required", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            var ffmpeg = GetFfmpegPath();
            var ffprobe = GetFfprobePath();
            if (!HasUsableBinary(ffmpeg))
            {
                System.Windows.MessageBox.Show(
                    "ffmpeg.exe is missing (or placeholder).\n\nDrop ffmpeg.exe + ffprobe.exe into:\n- ..\\3rdparty\\ffmpeg\\ (shared suite location)\n- Tools\\ffmpeg\\ (next to this app EXE)\n\nV1 ships with placeholders only.",
                    "ffmpeg required",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
                return;
            }

            // The text box value is passed as the manual start, so a typed time overrides the file
            // name and metadata for the primary video.
            if (!TryBuildVideoRunSource(VideoPath, ffprobe, RecordingStartTimeText, false, out var primarySource) || primarySource == null)
            {
                System.Windows.MessageBox.Show(
                    "Recording start time could not be determined. Enter it (HH:MM or HH:MM:SS).",
                    "Start time required",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                return;
            }

            // The resolved start is written back, so the text box shows the time that was actually
            // used.
            RecordingStartTimeText = primarySource.RecordingStart.ToString();

            var sources = new List<VideoRunSource> { primarySource };
            // Segments the user says were cut in an earlier run. Membership uses CutSegment's own
            // equality. These segments are left out of planning and cutting but still go into the
            // workbook.
            var alreadyHandledSegments = new HashSet<CutSegment>();
            var missingVideoSegments = new HashSet<CutSegment>();
            // Set only by the "No" answer. When set, clips and the workbook go into this existing
            // folder instead of a newly named one.
            string? sessionFolderFromUi = null;

            while (true)
            {
                // Each pass re-plans only the segments not yet settled, against the current video
                // list. After new videos are added, previously uncovered segments get another
                // chance.
                var pending = segments
                    .Where(s => !alreadyHandledSegments.Contains(s) && !missingVideoSegments.Contains(s))
                    .ToList();
                if (pending.Count == 0)
                    break;

                var plan = MultiVideoPlanner.Plan(pending, sources.Select(s => new VideoCutSource(s.WorkingPath, s.RecordingStart, s.Duration)).ToList());
                // The loop ends as soon as every pending segment fits some video.
                if (plan.Unassigned.Count == 0)
                    break;

                var result = System.Windows.MessageBox.Show(
                    BuildOutOfRangePrompt(plan.Unassigned, sources.Count),
                    "Trades outside selected video range",
                    System.Windows.MessageBoxButton.YesNoCancel,
                    System.Windows.MessageBoxImage.Warning);

                // Yes adds videos and loops to re-plan. Adding none, or only duplicates, or only
                // videos whose start cannot be resolved, shows the same prompt again on the next
                // pass.
                if (result == System.Windows.MessageBoxResult.Yes)
                {
                    var picked = PickAdditionalVideos();
                    if (picked.Count == 0)
                    {
                        AppendLog("Additional video selection cancelled.");
                        continue;
                    }

                    // Compares against OriginalPath rather than WorkingPath, so a video that would
                    // be moved later is still recognised as the same file.
                    var existing = new HashSet<string>(sources.Select(s => Path.GetFullPath(s.OriginalPath)), StringComparer.OrdinalIgnoreCase);
                    int added = 0;
                    foreach (var pickedPath in picked)
                    {
                        var full = Path.GetFullPath(pickedPath);
                        if (existing.Contains(full))
                        {
                            AppendLog($"Skipping duplicate video selection: {full}");
                            continue;
                        }

                        // Extra videos get no manual text and may prompt. A prompt the user
                        // cancels skips only that one file.
                        if (!TryBuildVideoRunSource(full, ffprobe, null, true, out var extraSource) || extraSource == null)
                        {
                            AppendLog($"Skipping '{full}' because recording start time could not be resolved.");
                            continue;
                        }

                        sources.Add(extraSource);
                        existing.Add(full);
                        added++;
                        AppendLog($"Added source video: {extraSource.DisplayName} " +
                                  $"(start={extraSource.RecordingStart:hh\\:mm\\:ss}, source={extraSource.StartSourceDescription}, " +
                                  $"duration={(extraSource.Duration.HasValue ? ClipCutter.FormatTime(extraSource.Duration.Value) : "unknown")}).");
                    }

                    if (added == 0)
                    {
                        System.Windows.MessageBox.Show(
                            "No additional videos were added. Choose a different option or pick videos with usable start times.",
                            "No videos added",
                            System.Windows.MessageBoxButton.OK,
                            System.Windows.MessageBoxImage.Information);
                    }

                    continue;
                }

                // No requires choosing a folder. Cancelling the folder picker aborts the whole run
                // before anything is written.
                if (result == System.Windows.MessageBoxResult.No)
                {
                    var existingSessionFolder = PickFolder("Select existing session folder to append new clips/workbook");
                    if (string.IsNullOrWhiteSpace(existingSessionFolder))
                    {
                        System.Windows.MessageBox.Show(
                            "No session folder selected. Run cancelled.",
                            "Cancelled",
                            System.Windows.MessageBoxButton.OK,
                            System.Windows.MessageBoxImage.Information);
                        return;
                    }

                    sessionFolderFromUi = existingSessionFolder;
                    foreach (var s in plan.Unassigned)
                        alreadyHandledSegments.Add(s);

                    AppendLog($"Marked {plan.Unassigned.Count} segment(s) as already cut in a previous run.");
                    continue;
                }

                // Cancel, or closing the box, which a Yes/No/Cancel message box reports as Cancel,
                // marks the remaining segments as missing and ends the loop.
                foreach (var s in plan.Unassigned)
                    missingVideoSegments.Add(s);

                AppendLog($"Marked {plan.Unassigned.Count} segment(s) as missing video and skipped.");
                break;
            }

            // The segments to cut are the included grid rows minus both skipped sets.
            var runnableSegments = segments
                .Where(s => !alreadyHandledSegments.Contains(s))
                .Where(s => !missingVideoSegments.Contains(s))
                .ToList();

            var finalPlan = MultiVideoPlanner.Plan(
                runnableSegments,
                sources.Select(s => new VideoCutSource(s.WorkingPath, s.RecordingStart, s.Duration)).ToList());

            // A final safety pass. Any segment still unplaced is moved to the missing set, and the
            // plan is rebuilt, so that Assigned holds only cuttable segments.
            if (finalPlan.Unassigned.Count > 0)
            {
                foreach (var s in finalPlan.Unassigned)
                    missingVideoSegments.Add(s);

                AppendLog($"Additional {finalPlan.Unassigned.Count} segment(s) were out of range and were skipped.");
                runnableSegments = runnableSegments.Where(s => !missingVideoSegments.Contains(s)).ToList();
                finalPlan = MultiVideoPlanner.Plan(
                    runnableSegments,
                    sources.Select(s => new VideoCutSource(s.WorkingPath, s.RecordingStart, s.Duration)).ToList());
            }

            // Created if needed. An existing session folder picked through "No" is reused as it
            // is.
            var sessionFolder = string.IsNullOrWhiteSpace(sessionFolderFromUi)
                ? BuildSessionFolderPath()
                : sessionFolderFromUi!;
            Directory.CreateDirectory(sessionFolder);

            // Only videos that received at least one segment are moved or recycled. Videos that
            // were added but got no segment are left untouched.
            var usedSourceIndices = finalPlan.Assigned
                .Select(x => x.SourceIndex)
                .Distinct()
                .OrderBy(i => i)
                .ToList();

            foreach (var idx in usedSourceIndices)
            {
                var source = sources[idx];
                // Moving happens before any cut, so ffmpeg reads from the new location. Recycling
                // is deferred until all cuts are done.
                if (MoveOriginalVideo)
                    source.WorkingPath = MoveOriginalToOutputFolder(source.WorkingPath, sessionFolder);
                else if (KeepOriginalVideo)
                    AppendLog("Keeping source video in place: " + source.WorkingPath);
                else
                    AppendLog("Recycle Original is enabled; source video will be recycled after clip creation: " + source.WorkingPath);
            }

            var excelPath = BuildExcelPath(sessionFolder);

            // Exports every included segment, including those skipped as already cut or missing,
            // not just the ones cut in this run.
            _excelExporter.Export(excelPath, _computed, segments, CurrentNonExecutedRows());
            AppendLog("Wrote: " + excelPath);

            var winDir = Path.Combine(sessionFolder, "Winning Trades");
            var failDir = Path.Combine(sessionFolder, "Failed Attempts");
            Directory.CreateDirectory(winDir);
            Directory.CreateDirectory(failDir);

            StatusText = "Cutting clips...";
            int ok = 0, fail = 0;

            // Clips are cut in trade-number order, one ffmpeg process at a time, each from its
            // planned video and relative range.
            foreach (var planned in finalPlan.Assigned.OrderBy(s => s.Segment.TradeNumber))
            {
                var source = sources[planned.SourceIndex];
                var seg = planned.Segment;
                var rangeStart = planned.RelativeStart;
                var rangeEnd = planned.RelativeEnd;

                // A null P&L never matches the pattern, so such a trade is a winner only if its
                // tag contains "Winner". A P&L of exactly 0 goes to Winning Trades.
                var isWinner = seg.TotalPnl is >= 0 || seg.ResultTag.Contains("Winner", StringComparison.OrdinalIgnoreCase);
                var targetFolder = isWinner ? winDir : failDir;

                var sym = string.IsNullOrWhiteSpace(seg.Symbol) ? "TRADE" : seg.Symbol;
                var tag = isWinner ? "Winner" : "Failed Attempt";
                // Trade numbers are padded to two digits: trade 7 becomes "Trade 07 AAPL
                // Winner.mkv", while trade 123 stays "Trade 123 ...". A blank symbol is written as
                // "TRADE".
                var clipName = $"Trade {seg.TradeNumber:00} {sym} {tag}.mkv";
                var clipPath = Path.Combine(targetFolder, clipName);

                AppendLog($"Cutting Trade {seg.TradeNumber:00} {sym} from {source.DisplayName} " +
                          $"[{ClipCutter.FormatTime(rangeStart)} - {ClipCutter.FormatTime(rangeEnd)}] -> {clipName}");

                var args = ClipCutter.BuildFfmpegArgs(source.WorkingPath, clipPath, rangeStart, rangeEnd, PreferStreamCopy);

                // ffmpeg output lines are streamed into the log. An exit code of 0 is the only
                // value counted as success.
                var code = await _ffmpeg.RunAsync(ffmpeg, args, AppendLog);

                if (code == 0)
                {
                    ok++;
                    continue;
                }

                // With stream copy enabled, a failed cut gets one re-encode attempt at the same
                // output path. Only the outcome of that second attempt is counted.
                if (PreferStreamCopy)
                {
                    AppendLog("Stream copy failed; retrying with re-encode...");
                    var reencodeArgs = ClipCutter.BuildFfmpegArgs(source.WorkingPath, clipPath, rangeStart, rangeEnd, preferStreamCopy: false);
                    var reencodeCode = await _ffmpeg.RunAsync(ffmpeg, reencodeArgs, AppendLog);
                    if (reencodeCode == 0) ok++; else fail++;
                }
                else
                {
                    fail++;
                }
            }

            // Recycling runs after every clip attempt, whatever the exit codes were, and uses
            // WorkingPath, which is the moved path if a move took place.
            if (RecycleOriginalVideo)
            {
                foreach (var idx in usedSourceIndices)
                    RecycleVideo(sources[idx].WorkingPath);
            }

            // These counts are segments, not clips. Segments in the skipped sets were never passed
            // to ffmpeg.
            var alreadyCutCount = alreadyHandledSegments.Count;
            var missingVideoCount = missingVideoSegments.Count;

            StatusText = $"Done. Clips ok={ok}, failed={fail}, skipped already-cut={alreadyCutCount}, skipped missing-video={missingVideoCount}.";
            AppendLog($"Summary: ok={ok}, failed={fail}, skipped already-cut={alreadyCutCount}, skipped missing-video={missingVideoCount}.");

            // Owned by the main window when one exists. The dialog blocks until closed and can
            // request that the application shut down.
            var doneDialog = new RunCompleteDialog(sessionFolder, ok, fail);
            var owner = System.Windows.Application.Current?.MainWindow;
            if (owner != null)
                doneDialog.Owner = owner;
            doneDialog.ShowDialog();

            if (doneDialog.CloseApplicationRequested)
                System.Windows.Application.Current?.Shutdown();
        }
        catch (Exception ex)
        {
            AppendLog(ex.ToString());
            System.Windows.MessageBox.Show(ex.Message, "Run failed", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    private static string GetFfmpegPath()
    {
        // Primary: suite-level shared binaries.
        var baseDir = AppDomain.CurrentDomain.BaseDirectory;
        // This fallback path is returned even when that file is absent. RunAsync checks it with
        // HasUsableBinary before cutting.
        var fallback = Path.Combine(baseDir, "Tools", "ffmpeg", "ffmpeg.exe");
        var suitePath = Path.GetFullPath(Path.Combine(baseDir, "..", "3rdparty", "ffmpeg", "ffmpeg.exe"));
        // The shared location is preferred only when it holds a non-empty file.
        return HasUsableBinary(suitePath) ? suitePath : fallback;
    }

    private static string GetFfprobePath()
    {
        // Optional: if missing, metadata extraction degrades to unknown start time.
        var baseDir = AppDomain.CurrentDomain.BaseDirectory;
        var fallback = Path.Combine(baseDir, "Tools", "ffmpeg", "ffprobe.exe");
        var suitePath = Path.GetFullPath(Path.Combine(baseDir, "..", "3rdparty", "ffmpeg", "ffprobe.exe"));
        // The same selection rule as for ffmpeg. The resulting path is not checked before the
        // metadata lookups use it.
        return HasUsableBinary(suitePath) ? suitePath : fallback;
    }

    /// <summary>
    /// Returns true only for a non-empty file that exists. Any error while reading the file's size
    /// counts as unusable.
    /// </summary>
    private static bool HasUsableBinary(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return false;

        try
        {
            // Treat zero-byte placeholders as missing binaries to avoid ambiguous FileNotFoundException from Process.Start.
            var fi = new FileInfo(path);
            return fi.Length > 0;
        }
        catch
        {
            return false;
        }
    }
}
