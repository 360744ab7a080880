/*
 * Stores a free-text trade reason and a journal note for each trade, keyed by the trade's source
 * sheet name and source row number, in up to three places: a tab inside the trade workbook, a JSON
 * sidecar file beside it, and one per-user JSON cache shared by all workbooks. Loading reads the
 * tab, then the sidecar, then the cache into one case-insensitive map, and each later store
 * overwrites the earlier one for a shared key. Saving tries the same stores in the same order and
 * stops at the first that succeeds. It then blanks that key in the later stores whose files exist.
 * Reasons and notes share the same rows and records, so clearing one keeps the other, and an entry
 * is removed only when both are blank.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using ClosedXML.Excel;
using TradeMetricsApp.Models;

namespace TradeMetricsApp.Services;

/// <summary>
/// Holds no state besides the cache path, so every load and save reopens the workbook and JSON
/// files from disk, and the maps it returns are snapshots taken at load time.
/// </summary>
public sealed class TradeReasonService
{
    /// <summary>
    /// Name of the tab this code writes. It is also written as the header of column 4, the
    /// journal-note column. Load and save match it ignoring case.
    /// </summary>
    public const string ReasonSheetName = "Journal";
    /// <summary>
    /// Older tab name that is still read on load. When no Journal tab exists, the first workbook
    /// save of a reason or note renames it to Journal. A column 4 header with this text also marks
    /// a tab as holding notes.
    /// </summary>
    private const string LegacyNoteSheetName = "Notes";
    /// <summary>
    /// Older tab name that is still read on load; a save renames it to Journal only when neither a
    /// Journal nor a Notes tab exists.
    /// </summary>
    private const string LegacyReasonSheetName = "TradeMetrics_EntryReasons";
    /// <summary>
    /// Appended to the full workbook path, so the sidecar sits in the same folder as the workbook;
    /// for example, trades.xlsx gives trades.xlsx.trade-metrics-reasons.json.
    /// </summary>
    private const string SidecarSuffix = ".trade-metrics-reasons.json";
    /// <summary>
    /// One cache file serves every workbook; inside the JSON its records are grouped by workbook
    /// path.
    /// </summary>
    private readonly string _localCachePath;

    public TradeReasonService()
    {
        // The cache path is only computed here; its folder is created on the first cache save, and
        // loads treat a missing file as empty.
        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TradeMetricsApp");
        _localCachePath = Path.Combine(root, "trade-reasons-cache.json");
    }

    /// <summary>
    /// Returns true for any of the three tab names in any letter case; null, empty or whitespace
    /// names return false. Loading uses it to pick the tabs to read.
    /// </summary>
    public static bool IsReasonSheetName(string worksheetName)
    {
        if (string.IsNullOrWhiteSpace(worksheetName))
        {
            return false;
        }

        return string.Equals(worksheetName, ReasonSheetName, StringComparison.OrdinalIgnoreCase)
            || string.Equals(worksheetName, LegacyNoteSheetName, StringComparison.OrdinalIgnoreCase)
            || string.Equals(worksheetName, LegacyReasonSheetName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Sources are read workbook tab, then sidecar, then cache. Each writes into the same map, so
    /// for a key found in several places the last fallback's value is kept: a save reaches a
    /// fallback only when the stores before it failed, and clears the stores after it. Returns an
    /// empty map when nothing is found.
    /// </summary>
    public Dictionary<string, string> LoadReasonMap(string workbookPath, List<string>? warnings = null)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        LoadFromWorkbookSheet(workbookPath, map, warnings);
        LoadFromSidecar(workbookPath, map, warnings);
        LoadFromLocalCache(workbookPath, map, warnings);
        return map;
    }

    /// <summary>
    /// Mirrors LoadReasonMap for journal notes. The workbook tab contributes only when its column 4
    /// header names a note column, and the sidecar and cache contribute their Notes fields, with
    /// later stores overwriting earlier ones for the same key.
    /// </summary>
    public Dictionary<string, string> LoadNoteMap(string workbookPath, List<string>? warnings = null)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        LoadNotesFromWorkbookSheet(workbookPath, map, warnings);
        LoadNotesFromSidecar(workbookPath, map, warnings);
        LoadNotesFromLocalCache(workbookPath, map, warnings);
        return map;
    }

    /// <summary>
    /// Looks up the key built by BuildKey; for example, sheet "Trades" and row 12 give "Trades|12".
    /// A map from LoadReasonMap matches that key ignoring case. Returns null when no reason is
    /// stored.
    /// </summary>
    public string? GetReason(IReadOnlyDictionary<string, string> reasonMap, string sheetName, int sourceRowNumber)
    {
        var key = BuildKey(sheetName, sourceRowNumber);
        return reasonMap.TryGetValue(key, out var reason) ? reason : null;
    }

    /// <summary>
    /// Same lookup as GetReason, against a note map; null means no note is stored for that sheet
    /// and row.
    /// </summary>
    public string? GetNote(IReadOnlyDictionary<string, string> noteMap, string sheetName, int sourceRowNumber)
    {
        var key = BuildKey(sheetName, sourceRowNumber);
        return noteMap.TryGetValue(key, out var note) ? note : null;
    }

    /// <summary>
    /// The reason is trimmed first, so a reason of only whitespace clears any stored reason instead
    /// of saving blanks. The first store that succeeds ends the attempt, so a reason is written to
    /// one place only, and the stores after it that exist drop their older copy.
    /// </summary>
    public SaveReasonResult SaveReason(TradeRecord trade, string reason)
    {
        var workbookPath = trade.SourceFile;
        var sheetName = trade.SourceSheetName;
        var rowNumber = trade.SourceRowNumber;
        var trimmedReason = reason.Trim();

        // A missing file or sheet name, or a row number below 1, fails at once with target "none",
        // and no store is opened.
        if (string.IsNullOrWhiteSpace(workbookPath) || string.IsNullOrWhiteSpace(sheetName) || rowNumber <= 0)
        {
            return new SaveReasonResult(false, "none", "Invalid trade reference for reason save.");
        }

        // The workbook tab is tried first. On failure, workbookError holds the exception message,
        // and the later branches add it to their result message.
        if (TrySaveToWorkbookSheet(workbookPath, sheetName, rowNumber, trimmedReason, out var workbookError))
        {
            // Passing an empty string removes this key's reason from the later stores; otherwise,
            // because later stores win when loading, an older copy there would override the new
            // workbook value. The File.Exists checks avoid creating a sidecar or cache file just
            // to clear it, and their results are ignored because the save already counts as done.
            if (File.Exists(GetSidecarPath(workbookPath))) TrySaveToSidecar(workbookPath, sheetName, rowNumber, string.Empty, out _);
            if (File.Exists(_localCachePath)) TrySaveToLocalCache(workbookPath, sheetName, rowNumber, string.Empty, out _);
            return new SaveReasonResult(true, "Workbook tab", "Saved to workbook tab.");
        }

        // Reached only when the workbook write threw. Only the cache, which loads after the
        // sidecar, still needs clearing.
        if (TrySaveToSidecar(workbookPath, sheetName, rowNumber, trimmedReason, out var sidecarError))
        {
            if (File.Exists(_localCachePath)) TrySaveToLocalCache(workbookPath, sheetName, rowNumber, string.Empty, out _);
            // The workbook error text is added so the caller sees why the first store was passed
            // over; an empty error adds nothing.
            var workbookPart = string.IsNullOrWhiteSpace(workbookError) ? string.Empty : " Workbook write failed: " + workbookError;
            return new SaveReasonResult(true, "Sidecar file", "Saved to sidecar file." + workbookPart);
        }

        // The cache needs no follow-up clearing, since nothing loads after it.
        if (TrySaveToLocalCache(workbookPath, sheetName, rowNumber, trimmedReason, out var cacheError))
        {
            var workbookPart = string.IsNullOrWhiteSpace(workbookError) ? string.Empty : " Workbook write failed: " + workbookError;
            return new SaveReasonResult(true, "Local cache", "Saved to local cache." + workbookPart);
        }

        // All three stores failed; the message carries each store's exception text in store order.
        return new SaveReasonResult(
            false,
            "none",
            $"Could not save trade reason. Workbook: {workbookError} Sidecar: {sidecarError} Local cache: {cacheError}");
    }

    /// <summary>
    /// Mirror of SaveReason for the journal note, using column 4 and the Notes field, with the same
    /// store order, clearing of later stores and messages. A whitespace-only note clears the stored
    /// note and leaves any reason in place.
    /// </summary>
    public SaveReasonResult SaveNote(TradeRecord trade, string note)
    {
        var workbookPath = trade.SourceFile;
        var sheetName = trade.SourceSheetName;
        var rowNumber = trade.SourceRowNumber;
        var trimmedNote = note.Trim();

        if (string.IsNullOrWhiteSpace(workbookPath) || string.IsNullOrWhiteSpace(sheetName) || rowNumber <= 0)
        {
            return new SaveReasonResult(false, "none", "Invalid trade reference for journal save.");
        }

        if (TrySaveNoteToWorkbookSheet(workbookPath, sheetName, rowNumber, trimmedNote, out var workbookError))
        {
            if (File.Exists(GetSidecarPath(workbookPath))) TrySaveNoteToSidecar(workbookPath, sheetName, rowNumber, string.Empty, out _);
            if (File.Exists(_localCachePath)) TrySaveNoteToLocalCache(workbookPath, sheetName, rowNumber, string.Empty, out _);
            return new SaveReasonResult(true, "Workbook tab", "Saved journal entry to workbook tab.");
        }

        if (TrySaveNoteToSidecar(workbookPath, sheetName, rowNumber, trimmedNote, out var sidecarError))
        {
            if (File.Exists(_localCachePath)) TrySaveNoteToLocalCache(workbookPath, sheetName, rowNumber, string.Empty, out _);
            var workbookPart = string.IsNullOrWhiteSpace(workbookError) ? string.Empty : " Workbook write failed: " + workbookError;
            return new SaveReasonResult(true, "Sidecar file", "Saved journal entry to sidecar file." + workbookPart);
        }

        if (TrySaveNoteToLocalCache(workbookPath, sheetName, rowNumber, trimmedNote, out var cacheError))
        {
            var workbookPart = string.IsNullOrWhiteSpace(workbookError) ? string.Empty : " Workbook write failed: " + workbookError;
            return new SaveReasonResult(true, "Local cache", "Saved journal entry to local cache." + workbookPart);
        }

        return new SaveReasonResult(
            false,
            "none",
            $"Could not save journal entry. Workbook: {workbookError} Sidecar: {sidecarError} Local cache: {cacheError}");
    }

    /// <summary>
    /// Each data row gives the sheet name in column 1, the row number in column 2 and the reason in
    /// column 3; rows missing any of these are skipped. Any exception, including a workbook that
    /// cannot be opened, becomes a warning and leaves the map as filled so far, so the sidecar and
    /// cache are still read.
    /// </summary>
    private void LoadFromWorkbookSheet(string workbookPath, Dictionary<string, string> map, List<string>? warnings)
    {
        try
        {
            // The snapshot is disposed when the method leaves, on the exception path as well.
            using var snapshot = WorkbookReadSnapshot.Open(workbookPath);
            var noteSheets = snapshot.Workbook.Worksheets
                .Where(x => IsReasonSheetName(x.Name))
                .OrderBy(GetReasonSheetPriority)
                .ToList();
            if (noteSheets.Count == 0)
            {
                return;
            }

            foreach (var noteSheet in noteSheets)
            {
                // RangeUsed is null for an empty tab, which then contributes nothing.
                var used = noteSheet.RangeUsed();
                if (used is null)
                {
                    continue;
                }

                // Row 1 is the header row, so data starts at row 2 and runs to the last used row.
                var lastRow = used.RangeAddress.LastAddress.RowNumber;
                for (var r = 2; r <= lastRow; r++)
                {
                    var sheetName = noteSheet.Cell(r, 1).GetString().Trim();
                    if (string.IsNullOrWhiteSpace(sheetName))
                    {
                        continue;
                    }

                    // TryReadInt accepts whole numbers, rounded decimals and numeric text;
                    // anything else, or a value below 1, skips the row.
                    if (!TryReadInt(noteSheet.Cell(r, 2), out var sourceRowNumber) || sourceRowNumber <= 0)
                    {
                        continue;
                    }

                    var reason = noteSheet.Cell(r, 3).GetString().Trim();
                    if (string.IsNullOrWhiteSpace(reason))
                    {
                        continue;
                    }

                    // Later rows overwrite earlier ones with the same key. The key keeps the tab's
                    // spelling of the sheet name, and the map compares keys ignoring case.
                    map[BuildKey(sheetName, sourceRowNumber)] = reason;
                }
            }
        }
        catch (Exception ex)
        {
            warnings?.Add("Reason tab read failed for " + workbookPath + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Same row scan as LoadFromWorkbookSheet, but it reads column 4, and a tab without a note
    /// header is skipped whole.
    /// </summary>
    private void LoadNotesFromWorkbookSheet(string workbookPath, Dictionary<string, string> map, List<string>? warnings)
    {
        try
        {
            using var snapshot = WorkbookReadSnapshot.Open(workbookPath);
            var noteSheets = snapshot.Workbook.Worksheets
                .Where(x => IsReasonSheetName(x.Name))
                .OrderBy(GetReasonSheetPriority)
                .ToList();
            if (noteSheets.Count == 0)
            {
                return;
            }

            foreach (var noteSheet in noteSheets)
            {
                var used = noteSheet.RangeUsed();
                if (used is null)
                {
                    continue;
                }

                // A tab qualifies only when its column 4 header reads Notes, Note or Journal,
                // ignoring case. Tabs this code has saved always carry Journal there. An older tab
                // whose column 4 header is Updated or UpdatedUtc is skipped, so its timestamps
                // never enter the note map.
                var headerName = noteSheet.Cell(1, 4).GetString().Trim();
                var isNoteSheet = string.Equals(headerName, LegacyNoteSheetName, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(headerName, "Note", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(headerName, ReasonSheetName, StringComparison.OrdinalIgnoreCase);
                if (!isNoteSheet)
                {
                    continue;
                }

                var lastRow = used.RangeAddress.LastAddress.RowNumber;
                for (var r = 2; r <= lastRow; r++)
                {
                    var sheetName = noteSheet.Cell(r, 1).GetString().Trim();
                    if (string.IsNullOrWhiteSpace(sheetName))
                    {
                        continue;
                    }

                    if (!TryReadInt(noteSheet.Cell(r, 2), out var sourceRowNumber) || sourceRowNumber <= 0)
                    {
                        continue;
                    }

                    var note = noteSheet.Cell(r, 4).GetString().Trim();
                    if (string.IsNullOrWhiteSpace(note))
                    {
                        continue;
                    }

                    map[BuildKey(sheetName, sourceRowNumber)] = note;
                }
            }
        }
        catch (Exception ex)
        {
            warnings?.Add("Note tab read failed for " + workbookPath + ": " + ex.Message);
        }
    }

    /// <summary>
    /// A missing sidecar adds nothing and is not a warning. The file is a JSON array deserialised
    /// with default options, so property names must match the record's as written, and a JSON null
    /// gives an empty list. Records with a blank sheet name, a row below 1 or a blank reason are
    /// skipped, and kept reasons are trimmed.
    /// </summary>
    private void LoadFromSidecar(string workbookPath, Dictionary<string, string> map, List<string>? warnings)
    {
        try
        {
            var path = GetSidecarPath(workbookPath);
            if (!File.Exists(path))
            {
                return;
            }

            var json = File.ReadAllText(path);
            var records = JsonSerializer.Deserialize<List<ReasonRecord>>(json) ?? new List<ReasonRecord>();
            foreach (var record in records)
            {
                if (string.IsNullOrWhiteSpace(record.SheetName) || record.SourceRowNumber <= 0 || string.IsNullOrWhiteSpace(record.Reason))
                {
                    continue;
                }

                map[BuildKey(record.SheetName, record.SourceRowNumber)] = record.Reason.Trim();
            }
        }
        catch (Exception ex)
        {
            warnings?.Add("Reason sidecar read failed for " + workbookPath + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Same as LoadFromSidecar, but it takes each record's Notes field, so a record holding only a
    /// reason adds nothing here.
    /// </summary>
    private void LoadNotesFromSidecar(string workbookPath, Dictionary<string, string> map, List<string>? warnings)
    {
        try
        {
            var path = GetSidecarPath(workbookPath);
            if (!File.Exists(path))
            {
                return;
            }

            var json = File.ReadAllText(path);
            var records = JsonSerializer.Deserialize<List<ReasonRecord>>(json) ?? new List<ReasonRecord>();
            foreach (var record in records)
            {
                if (string.IsNullOrWhiteSpace(record.SheetName) || record.SourceRowNumber <= 0 || string.IsNullOrWhiteSpace(record.Notes))
                {
                    continue;
                }

                map[BuildKey(record.SheetName, record.SourceRowNumber)] = record.Notes.Trim();
            }
        }
        catch (Exception ex)
        {
            warnings?.Add("Note sidecar read failed for " + workbookPath + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Uses only the first workbook set whose path equals workbookPath ignoring case. Otherwise the
    /// path text must match exactly, so a relative path and a full path to the same file are
    /// different sets. Filtering and trimming match the sidecar reader.
    /// </summary>
    private void LoadFromLocalCache(string workbookPath, Dictionary<string, string> map, List<string>? warnings)
    {
        try
        {
            if (!File.Exists(_localCachePath))
            {
                return;
            }

            var json = File.ReadAllText(_localCachePath);
            var cache = JsonSerializer.Deserialize<LocalReasonCache>(json) ?? new LocalReasonCache();
            var set = cache.Workbooks.FirstOrDefault(x => string.Equals(x.WorkbookPath, workbookPath, StringComparison.OrdinalIgnoreCase));
            if (set is null)
            {
                return;
            }

            foreach (var record in set.Records)
            {
                if (string.IsNullOrWhiteSpace(record.SheetName) || record.SourceRowNumber <= 0 || string.IsNullOrWhiteSpace(record.Reason))
                {
                    continue;
                }

                map[BuildKey(record.SheetName, record.SourceRowNumber)] = record.Reason.Trim();
            }
        }
        catch (Exception ex)
        {
            warnings?.Add("Reason local-cache read failed for " + workbookPath + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Note counterpart of LoadFromLocalCache, reading the Notes field of the matching workbook
    /// set.
    /// </summary>
    private void LoadNotesFromLocalCache(string workbookPath, Dictionary<string, string> map, List<string>? warnings)
    {
        try
        {
            if (!File.Exists(_localCachePath))
            {
                return;
            }

            var json = File.ReadAllText(_localCachePath);
            var cache = JsonSerializer.Deserialize<LocalReasonCache>(json) ?? new LocalReasonCache();
            var set = cache.Workbooks.FirstOrDefault(x => string.Equals(x.WorkbookPath, workbookPath, StringComparison.OrdinalIgnoreCase));
            if (set is null)
            {
                return;
            }

            foreach (var record in set.Records)
            {
                if (string.IsNullOrWhiteSpace(record.SheetName) || record.SourceRowNumber <= 0 || string.IsNullOrWhiteSpace(record.Notes))
                {
                    continue;
                }

                map[BuildKey(record.SheetName, record.SourceRowNumber)] = record.Notes.Trim();
            }
        }
        catch (Exception ex)
        {
            warnings?.Add("Note local-cache read failed for " + workbookPath + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Opens the workbook, finds or creates the reason tab, updates column 3 for the matching row,
    /// and saves the whole workbook back to the same path. Any exception from opening through
    /// saving returns false with its message; on success, error stays empty.
    /// </summary>
    private bool TrySaveToWorkbookSheet(string workbookPath, string sourceSheetName, int sourceRowNumber, string reason, out string error)
    {
        error = string.Empty;
        try
        {
            using var workbook = new XLWorkbook(workbookPath);

            // Picks a tab in this order: an existing Journal tab, else a Notes tab renamed to
            // Journal, else the older reason tab renamed, else a new empty Journal tab. Only one
            // tab is used; any other legacy tab stays as it is and is still read on load.
            var noteSheet = workbook.Worksheets.FirstOrDefault(x => string.Equals(x.Name, ReasonSheetName, StringComparison.OrdinalIgnoreCase));
            if (noteSheet is null)
            {
                var legacySheet = workbook.Worksheets.FirstOrDefault(x => string.Equals(x.Name, LegacyNoteSheetName, StringComparison.OrdinalIgnoreCase));
                if (legacySheet is not null)
                {
                    legacySheet.Name = ReasonSheetName;
                    noteSheet = legacySheet;
                }
                else
                {
                    var legacyReasonSheet = workbook.Worksheets.FirstOrDefault(x => string.Equals(x.Name, LegacyReasonSheetName, StringComparison.OrdinalIgnoreCase));
                    if (legacyReasonSheet is not null)
                    {
                        legacyReasonSheet.Name = ReasonSheetName;
                        noteSheet = legacyReasonSheet;
                    }
                    else
                    {
                        noteSheet = workbook.Worksheets.Add(ReasonSheetName);
                    }
                }
            }

            // Must run before FindReasonRow and the writes below. It may first move an older
            // layout's timestamps out of column 4 into column 5, and it sets the five headers the
            // rest of the code relies on.
            EnsureReasonSheetHeaders(noteSheet);
            // 0 means no row matches. Only the first matching row is changed.
            var targetRow = FindReasonRow(noteSheet, sourceSheetName, sourceRowNumber);
            if (targetRow > 0)
            {
                // A blank reason deletes the row when its journal cell is also blank, which shifts
                // later rows up; otherwise it blanks only the reason cell and restamps the time.
                if (string.IsNullOrWhiteSpace(reason))
                {
                    // Clear reason but keep journal if present.
                    var journal = noteSheet.Cell(targetRow, 4).GetString().Trim();
                    if (string.IsNullOrWhiteSpace(journal))
                    {
                        noteSheet.Row(targetRow).Delete();
                    }
                    else
                    {
                        noteSheet.Cell(targetRow, 3).Value = string.Empty;
                        // Column 5 gets the current UTC time in round-trip "O" format, stored as
                        // text.
                        noteSheet.Cell(targetRow, 5).Value = DateTime.UtcNow.ToString("O");
                    }
                }
                else
                {
                    noteSheet.Cell(targetRow, 3).Value = reason;
                    noteSheet.Cell(targetRow, 5).Value = DateTime.UtcNow.ToString("O");
                }
            }
            else if (!string.IsNullOrWhiteSpace(reason))
            {
                // Appends after the last used row. LastRowUsed is null on an empty sheet, and the
                // floor of 1 keeps the header row, so a tab with only headers gets its first entry
                // at row 2. Column 4 is left blank for a later journal note.
                var lastRow = Math.Max(noteSheet.LastRowUsed()?.RowNumber() ?? 1, 1);
                var nextRow = lastRow + 1;
                noteSheet.Cell(nextRow, 1).Value = sourceSheetName;
                noteSheet.Cell(nextRow, 2).Value = sourceRowNumber;
                noteSheet.Cell(nextRow, 3).Value = reason;
                noteSheet.Cell(nextRow, 4).Value = string.Empty;
                noteSheet.Cell(nextRow, 5).Value = DateTime.UtcNow.ToString("O");
            }

            // Runs on every path, including a blank reason with no matching row, so the workbook
            // is styled and saved even when no cell changed.
            StyleReasonSheet(noteSheet);
            workbook.Save();
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Journal counterpart of TrySaveToWorkbookSheet, with the same tab choice and header handling,
    /// but it writes column 4 instead of column 3. A blank note deletes the row only when its
    /// reason cell is blank too.
    /// </summary>
    private bool TrySaveNoteToWorkbookSheet(string workbookPath, string sourceSheetName, int sourceRowNumber, string note, out string error)
    {
        error = string.Empty;
        try
        {
            using var workbook = new XLWorkbook(workbookPath);

            var noteSheet = workbook.Worksheets.FirstOrDefault(x => string.Equals(x.Name, ReasonSheetName, StringComparison.OrdinalIgnoreCase));
            if (noteSheet is null)
            {
                var legacySheet = workbook.Worksheets.FirstOrDefault(x => string.Equals(x.Name, LegacyNoteSheetName, StringComparison.OrdinalIgnoreCase));
                if (legacySheet is not null)
                {
                    legacySheet.Name = ReasonSheetName;
                    noteSheet = legacySheet;
                }
                else
                {
                    var legacyReasonSheet = workbook.Worksheets.FirstOrDefault(x => string.Equals(x.Name, LegacyReasonSheetName, StringComparison.OrdinalIgnoreCase));
                    if (legacyReasonSheet is not null)
                    {
                        legacyReasonSheet.Name = ReasonSheetName;
                        noteSheet = legacyReasonSheet;
                    }
                    else
                    {
                        noteSheet = workbook.Worksheets.Add(ReasonSheetName);
                    }
                }
            }

            EnsureReasonSheetHeaders(noteSheet);
            var targetRow = FindReasonRow(noteSheet, sourceSheetName, sourceRowNumber);
            if (targetRow > 0)
            {
                if (string.IsNullOrWhiteSpace(note))
                {
                    // Clear journal but keep reason if present.
                    var reason = noteSheet.Cell(targetRow, 3).GetString().Trim();
                    if (string.IsNullOrWhiteSpace(reason))
                    {
                        noteSheet.Row(targetRow).Delete();
                    }
                    else
                    {
                        noteSheet.Cell(targetRow, 4).Value = string.Empty;
                        noteSheet.Cell(targetRow, 5).Value = DateTime.UtcNow.ToString("O");
                    }
                }
                else
                {
                    noteSheet.Cell(targetRow, 4).Value = note;
                    noteSheet.Cell(targetRow, 5).Value = DateTime.UtcNow.ToString("O");
                }
            }
            else if (!string.IsNullOrWhiteSpace(note))
            {
                // New rows leave column 3 empty so that a later reason can fill it; the row
                // position follows the same rule as for reasons.
                var lastRow = Math.Max(noteSheet.LastRowUsed()?.RowNumber() ?? 1, 1);
                var nextRow = lastRow + 1;
                noteSheet.Cell(nextRow, 1).Value = sourceSheetName;
                noteSheet.Cell(nextRow, 2).Value = sourceRowNumber;
                noteSheet.Cell(nextRow, 3).Value = string.Empty;
                noteSheet.Cell(nextRow, 4).Value = note;
                noteSheet.Cell(nextRow, 5).Value = DateTime.UtcNow.ToString("O");
            }

            StyleReasonSheet(noteSheet);
            workbook.Save();
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Read-modify-write of the whole sidecar: all records are loaded, the one for this sheet and
    /// row is added, updated or removed, and the full list is written back. A file with invalid
    /// JSON makes loading throw, so this store fails and the file is left unwritten.
    /// </summary>
    private bool TrySaveToSidecar(string workbookPath, string sourceSheetName, int sourceRowNumber, string reason, out string error)
    {
        error = string.Empty;
        try
        {
            var sidecarPath = GetSidecarPath(workbookPath);
            var records = LoadReasonRecords(sidecarPath);
            UpsertReasonRecord(records, sourceSheetName, sourceRowNumber, reason);

            // Makes sure the workbook's folder exists before the write; a null folder name falls
            // back to the current folder.
            Directory.CreateDirectory(Path.GetDirectoryName(sidecarPath) ?? ".");
            SaveReasonRecords(sidecarPath, records);
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Journal counterpart of TrySaveToSidecar, updating the Notes field through UpsertNoteRecord.
    /// </summary>
    private bool TrySaveNoteToSidecar(string workbookPath, string sourceSheetName, int sourceRowNumber, string note, out string error)
    {
        error = string.Empty;
        try
        {
            var sidecarPath = GetSidecarPath(workbookPath);
            var records = LoadReasonRecords(sidecarPath);
            UpsertNoteRecord(records, sourceSheetName, sourceRowNumber, note);

            Directory.CreateDirectory(Path.GetDirectoryName(sidecarPath) ?? ".");
            SaveReasonRecords(sidecarPath, records);
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Read-modify-write of the shared cache: it loads every workbook's set, finds or adds the set
    /// for this path, updates the one record and rewrites the whole file indented. A set is added
    /// even when the upsert then adds no record, so clearing an absent key can leave an empty set
    /// in the file.
    /// </summary>
    private bool TrySaveToLocalCache(string workbookPath, string sourceSheetName, int sourceRowNumber, string reason, out string error)
    {
        error = string.Empty;
        try
        {
            // Creates the cache folder first so the write below has a folder to go into; a blank
            // folder name skips this.
            var dir = Path.GetDirectoryName(_localCachePath);
            if (!string.IsNullOrWhiteSpace(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var cache = File.Exists(_localCachePath)
                ? JsonSerializer.Deserialize<LocalReasonCache>(File.ReadAllText(_localCachePath)) ?? new LocalReasonCache()
                : new LocalReasonCache();

            var set = cache.Workbooks.FirstOrDefault(x => string.Equals(x.WorkbookPath, workbookPath, StringComparison.OrdinalIgnoreCase));
            if (set is null)
            {
                set = new LocalWorkbookReasonSet { WorkbookPath = workbookPath };
                cache.Workbooks.Add(set);
            }

            UpsertReasonRecord(set.Records, sourceSheetName, sourceRowNumber, reason);
            var json = JsonSerializer.Serialize(cache, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(_localCachePath, json);
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Journal counterpart of TrySaveToLocalCache, using UpsertNoteRecord in place of
    /// UpsertReasonRecord.
    /// </summary>
    private bool TrySaveNoteToLocalCache(string workbookPath, string sourceSheetName, int sourceRowNumber, string note, out string error)
    {
        error = string.Empty;
        try
        {
            var dir = Path.GetDirectoryName(_localCachePath);
            if (!string.IsNullOrWhiteSpace(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var cache = File.Exists(_localCachePath)
                ? JsonSerializer.Deserialize<LocalReasonCache>(File.ReadAllText(_localCachePath)) ?? new LocalReasonCache()
                : new LocalReasonCache();

            var set = cache.Workbooks.FirstOrDefault(x => string.Equals(x.WorkbookPath, workbookPath, StringComparison.OrdinalIgnoreCase));
            if (set is null)
            {
                set = new LocalWorkbookReasonSet { WorkbookPath = workbookPath };
                cache.Workbooks.Add(set);
            }

            UpsertNoteRecord(set.Records, sourceSheetName, sourceRowNumber, note);
            var json = JsonSerializer.Serialize(cache, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(_localCachePath, json);
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    private static string GetSidecarPath(string workbookPath)
    {
        return workbookPath + SidecarSuffix;
    }

    /// <summary>
    /// One JSON entry, used in both the sidecar and the cache. A reason and a note for one sheet
    /// and row share a record, which is kept while either is non-blank. UpdatedUtc holds the last
    /// change time as round-trip "O" text, and the property names become the JSON keys.
    /// </summary>
    private sealed class ReasonRecord
    {
        public string SheetName { get; set; } = string.Empty;
        public int SourceRowNumber { get; set; }
        public string Reason { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
        public string UpdatedUtc { get; set; } = string.Empty;
    }

    /// <summary>
    /// Cache group for one workbook. WorkbookPath is the path text passed to the save, stored and
    /// compared as given.
    /// </summary>
    private sealed class LocalWorkbookReasonSet
    {
        public string WorkbookPath { get; set; } = string.Empty;
        public List<ReasonRecord> Records { get; set; } = new();
    }

    /// <summary>
    /// Root of the cache file; an empty list stands for a missing or JSON-null file.
    /// </summary>
    private sealed class LocalReasonCache
    {
        public List<LocalWorkbookReasonSet> Workbooks { get; set; } = new();
    }

    /// <summary>
    /// A missing file gives an empty list. Invalid JSON throws, and the calling save catches that
    /// as a store failure.
    /// </summary>
    private static List<ReasonRecord> LoadReasonRecords(string filePath)
    {
        if (!File.Exists(filePath))
        {
            return new List<ReasonRecord>();
        }

        var json = File.ReadAllText(filePath);
        return JsonSerializer.Deserialize<List<ReasonRecord>>(json) ?? new List<ReasonRecord>();
    }

    /// <summary>
    /// Overwrites the whole file with the indented list; an empty list writes an empty JSON array
    /// rather than deleting the file.
    /// </summary>
    private static void SaveReasonRecords(string filePath, List<ReasonRecord> records)
    {
        var json = JsonSerializer.Serialize(records, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(filePath, json);
    }

    /// <summary>
    /// Matches by sheet name ignoring case and by exact row number, first match only. With no
    /// match, a blank reason does nothing and a non-blank one adds a record with an empty note.
    /// With a match, the reason is replaced and the record is removed if both reason and note are
    /// now blank; otherwise its time is restamped. Example: a record with reason "breakout" and no
    /// note, upserted with "", is removed.
    /// </summary>
    private static void UpsertReasonRecord(List<ReasonRecord> records, string sourceSheetName, int sourceRowNumber, string reason)
    {
        var existing = records.FirstOrDefault(x =>
            string.Equals(x.SheetName, sourceSheetName, StringComparison.OrdinalIgnoreCase) &&
            x.SourceRowNumber == sourceRowNumber);

        if (existing is null)
        {
            if (string.IsNullOrWhiteSpace(reason))
            {
                return;
            }

            records.Add(new ReasonRecord
            {
                SheetName = sourceSheetName,
                SourceRowNumber = sourceRowNumber,
                Reason = reason,
                Notes = string.Empty,
                UpdatedUtc = DateTime.UtcNow.ToString("O")
            });
            return;
        }

        existing.Reason = reason;
        if (string.IsNullOrWhiteSpace(existing.Reason) && string.IsNullOrWhiteSpace(existing.Notes))
        {
            records.Remove(existing);
            return;
        }

        existing.UpdatedUtc = DateTime.UtcNow.ToString("O");
    }

    /// <summary>
    /// Same rules as UpsertReasonRecord, applied to the Notes field with Reason left as it is, so a
    /// record that has a reason survives a cleared note.
    /// </summary>
    private static void UpsertNoteRecord(List<ReasonRecord> records, string sourceSheetName, int sourceRowNumber, string note)
    {
        var existing = records.FirstOrDefault(x =>
            string.Equals(x.SheetName, sourceSheetName, StringComparison.OrdinalIgnoreCase) &&
            x.SourceRowNumber == sourceRowNumber);

        if (existing is null)
        {
            if (string.IsNullOrWhiteSpace(note))
            {
                return;
            }

            records.Add(new ReasonRecord
            {
                SheetName = sourceSheetName,
                SourceRowNumber = sourceRowNumber,
                Reason = string.Empty,
                Notes = note,
                UpdatedUtc = DateTime.UtcNow.ToString("O")
            });
            return;
        }

        existing.Notes = note;
        if (string.IsNullOrWhiteSpace(existing.Reason) && string.IsNullOrWhiteSpace(existing.Notes))
        {
            records.Remove(existing);
            return;
        }

        existing.UpdatedUtc = DateTime.UtcNow.ToString("O");
    }

    /// <summary>
    /// Joins the sheet name and row with a pipe, so "Trades" and 12 give "Trades|12". Loaders and
    /// getters all build keys here, so their keys agree.
    /// </summary>
    private static string BuildKey(string sheetName, int rowNumber)
    {
        return $"{sheetName}|{rowNumber}";
    }

    /// <summary>
    /// Tries an integer read, then a numeric read rounded to the nearest whole number, then a parse
    /// of the trimmed text. For example, 12.0 gives 12, and the text " 7 " gives 7 if the first two
    /// reads fail. Math.Round sends halves to the even neighbour, so 2.5 gives 2.
    /// </summary>
    private static bool TryReadInt(IXLCell cell, out int value)
    {
        if (cell.TryGetValue<int>(out value))
        {
            return true;
        }

        if (cell.TryGetValue<double>(out var asDouble))
        {
            value = (int)Math.Round(asDouble);
            return true;
        }

        return int.TryParse(cell.GetString().Trim(), out value);
    }

    /// <summary>
    /// Sort key for load order: Journal is 0, Notes is 1, and any other name is 2, which among
    /// reason tabs means the older reason tab. Tabs with higher numbers are read later.
    /// </summary>
    private static int GetReasonSheetPriority(IXLWorksheet worksheet)
    {
        if (string.Equals(worksheet.Name, ReasonSheetName, StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }
        if (string.Equals(worksheet.Name, LegacyNoteSheetName, StringComparison.OrdinalIgnoreCase))
        {
            return 1;
        }
        return 2;
    }

    /// <summary>
    /// Scans from row 2 to the last used row for the first row whose trimmed column 1 equals the
    /// sheet name ignoring case and whose column 2 reads as the row number. Returns that tab row,
    /// or 0 when the tab is empty or nothing matches; matches are always 2 or more, so 0 is never a
    /// real row.
    /// </summary>
    private static int FindReasonRow(IXLWorksheet worksheet, string sourceSheetName, int sourceRowNumber)
    {
        var used = worksheet.RangeUsed();
        if (used is null)
        {
            return 0;
        }

        var lastRow = used.RangeAddress.LastAddress.RowNumber;
        for (var r = 2; r <= lastRow; r++)
        {
            var sheetName = worksheet.Cell(r, 1).GetString().Trim();
            if (!string.Equals(sheetName, sourceSheetName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (!TryReadInt(worksheet.Cell(r, 2), out var rowNum))
            {
                continue;
            }

            if (rowNum == sourceRowNumber)
            {
                return r;
            }
        }

        return 0;
    }

    /// <summary>
    /// Turns an older four-column layout into the current five columns, then writes the header row.
    /// The older layout is recognised by a column 4 header of Updated or UpdatedUtc with a blank
    /// column 5 header; each data row's column 4 then moves to column 5 and column 4 is emptied.
    /// The headers below put Updated in column 5, so the move happens once per tab.
    /// </summary>
    private static void EnsureReasonSheetHeaders(IXLWorksheet worksheet)
    {
        var headerUpdated = worksheet.Cell(1, 4).GetString().Trim();
        var legacyUpdated = worksheet.Cell(1, 5).GetString().Trim();
        if (
            (string.Equals(headerUpdated, "UpdatedUtc", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(headerUpdated, "Updated", StringComparison.OrdinalIgnoreCase)) &&
            string.IsNullOrWhiteSpace(legacyUpdated))
        {
            // Floor of 1, so a tab holding only headers moves nothing.
            var last = Math.Max(worksheet.LastRowUsed()?.RowNumber() ?? 1, 1);
            for (var r = 2; r <= last; r++)
            {
                var existing = worksheet.Cell(r, 4).GetString();
                worksheet.Cell(r, 5).Value = existing;
                worksheet.Cell(r, 4).Value = string.Empty;
            }
        }

        // Headers are rewritten on every save, so a renamed legacy tab or a new tab gets the same
        // five headings. Column 4's heading is the tab name, which the note loader checks for.
        worksheet.Cell(1, 1).Value = "Sheet";
        worksheet.Cell(1, 2).Value = "Row";
        worksheet.Cell(1, 3).Value = "Reason";
        worksheet.Cell(1, 4).Value = ReasonSheetName;
        worksheet.Cell(1, 5).Value = "Updated";
    }

    /// <summary>
    /// Sets a fixed tab colour, header look, column widths and a frozen header row on every save,
    /// then styles rows 2 to the last used row when there are any. The auto-filter is removed and
    /// set again over columns 1 to 5.
    /// </summary>
    private static void StyleReasonSheet(IXLWorksheet worksheet)
    {
        var primaryDark = "#0E7490";
        const string LIGHT_GREY_FILL = "#F8FBFF";

        worksheet.TabColor = XLColor.FromHtml(primaryDark);
        worksheet.Row(1).Height = 20;
        worksheet.SheetView.FreezeRows(1);

        worksheet.Column(1).Width = 24;
        worksheet.Column(2).Width = 8;
        worksheet.Column(3).Width = 42;
        worksheet.Column(4).Width = 60;
        worksheet.Column(5).Width = 24;

        var headerRange = worksheet.Range(1, 1, 1, 5);
        headerRange.Style.Fill.BackgroundColor = XLColor.FromHtml(primaryDark);
        headerRange.Style.Font.Bold = true;
        headerRange.Style.Font.FontColor = XLColor.White;
        headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        headerRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        headerRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        headerRange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;

        // Computed after all writes and deletes, so the data styling and filter reach the current
        // last row; with only a header row, the filter covers row 1 alone.
        var used = Math.Max(worksheet.LastRowUsed()?.RowNumber() ?? 1, 1);
        if (used > 1)
        {
            var dataRange = worksheet.Range(2, 1, used, 5);
            dataRange.Style.Fill.BackgroundColor = XLColor.FromHtml(LIGHT_GREY_FILL);
            dataRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            dataRange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
            dataRange.Style.Alignment.WrapText = true;
        }

        if (worksheet.AutoFilter is not null)
        {
            worksheet.AutoFilter.Clear();
        }
        worksheet.Range(1, 1, used, 5).SetAutoFilter();
    }
}

/// <summary>
/// StorageTarget names the store used ("Workbook tab", "Sidecar file", "Local cache"), or "none" when
/// the save fails.
/// </summary>
public record SaveReasonResult(bool Success, string StorageTarget, string Message);
