/*
 * Persists window settings, applies themes, fonts and all-caps text, and drives main tab switching
 * and the video gesture overlay for one partial window class. SaveSettings reads live column
 * widths and display order from the tracked grids, then saves copies of all settings state so the
 * saved object shares no mutable instances with the window. Themes are resolved to a palette of
 * hex strings, built into frozen brushes and stored in window resources, after which the tab
 * header buttons are repainted. The all-caps mode walks the visual tree and caches original
 * strings so it can restore them later. Tab changes, window state changes and host resizes all
 * re-evaluate whether the fullscreen gesture popup over the Trade Review video is shown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using TradeMetricsApp.Models;
using TradeMetricsApp.Services;

namespace TradeMetricsApp;

public partial class MainWindow : Window
{
    /// <summary>
    /// For each tracked grid that has columns, builds a fresh map from trimmed header text to
    /// DisplayIndex and replaces that grid's stored entry. Grids with no columns are skipped, so
    /// their previously stored order is kept. Keys compare case-insensitively, so two columns whose
    /// headers differ only in case or surrounding spaces share one entry and the later column wins.
    /// </summary>
    private void CapturePersistedGridColumnDisplayOrder()
    {
        foreach (var (key, grid) in _persistedGridWidthTargets)
        {
            if (grid.Columns.Count == 0)
            {
                continue;
            }

            var displayOrder = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var column in grid.Columns)
            {
                displayOrder[GetGridColumnHeaderKey(column)] = column.DisplayIndex;
            }

            _gridColumnDisplayOrder[key] = displayOrder;
        }
    }

    /// <summary>
    /// A null header yields an empty key, so all header-less columns of a grid map to the same
    /// entry.
    /// </summary>
    private static string GetGridColumnHeaderKey(DataGridColumn column)
    {
        return (column.Header?.ToString() ?? string.Empty).Trim();
    }

    /// <summary>
    /// Falls back in order: an explicit pixel width, then the rendered ActualWidth, then the
    /// length's DisplayValue, each rounded to two decimals. For example, a star-sized column
    /// rendered at 123.456 is not absolute, so 123.46 comes from ActualWidth. Returns 0 when none
    /// of the three is positive.
    /// </summary>
    private static double GetPersistableGridColumnWidth(DataGridColumn column)
    {
        if (column.Width.IsAbsolute && column.Width.Value > 0)
        {
            return Math.Round(column.Width.Value, 2);
        }

        if (column.ActualWidth > 0)
        {
            return Math.Round(column.ActualWidth, 2);
        }

        if (column.Width.DisplayValue > 0)
        {
            return Math.Round(column.Width.DisplayValue, 2);
        }

        return 0;
    }

    /// <summary>
    /// Drops entries with a blank key or an empty width list. Each list is copied with ToList, so
    /// later edits to the live dictionary do not reach the saved settings. The result compares keys
    /// case-insensitively whatever comparer the source uses.
    /// </summary>
    private static Dictionary<string, List<double>> ClonePersistedGridColumnWidths(
        Dictionary<string, List<double>> source)
    {
        var clone = new Dictionary<string, List<double>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, widths) in source)
        {
            if (string.IsNullOrWhiteSpace(key) || widths.Count == 0)
            {
                continue;
            }

            clone[key] = widths.ToList();
        }

        return clone;
    }

    /// <summary>
    /// Same rules as the width clone: blank keys and empty maps are dropped, and each inner map is
    /// rebuilt as a new case-insensitive dictionary.
    /// </summary>
    private static Dictionary<string, Dictionary<string, int>> ClonePersistedGridColumnDisplayOrder(
        Dictionary<string, Dictionary<string, int>> source)
    {
        var clone = new Dictionary<string, Dictionary<string, int>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, displayOrder) in source)
        {
            if (string.IsNullOrWhiteSpace(key) || displayOrder.Count == 0)
            {
                continue;
            }

            clone[key] = displayOrder.ToDictionary(
                pair => pair.Key,
                pair => pair.Value,
                StringComparer.OrdinalIgnoreCase);
        }

        return clone;
    }

    private void SaveSettings()
    {
        // Grid layouts are only read once the ready flag is set. Until then, the stored width and
        // order dictionaries are saved as they stand, without touching the grids.
        if (_persistedGridLayoutsReady)
        {
            CapturePersistedGridColumnWidths();
            CapturePersistedGridColumnDisplayOrder();
        }

        // The normalized text is what gets saved either way. It is written back to the property
        // only when it differs ordinally, so the property only changes when normalization altered
        // the text.
        var normalizedExcludedFolders = NormalizeExcludedFoldersText(ExcludedFoldersText);
        if (!string.Equals(normalizedExcludedFolders, ExcludedFoldersText, StringComparison.Ordinal))
        {
            ExcludedFoldersText = normalizedExcludedFolders;
        }

        // Trade reasons are saved in sorted order. The theme, font and grid objects are passed as
        // copies, not as the window's live instances.
        _settingsService.Save(new AppSettings
        {
            BaseFolder = BaseFolder,
            ExcludedFolders = normalizedExcludedFolders,
            ThemeName = SelectedTheme,
            TradeReasons = _reasonCatalog.OrderBy(x => x).ToList(),
            JournalTemplate = JournalTemplate,
            CustomTheme = CloneCustomThemeSettings(_customThemeSettings),
            UiFont = CloneUiFontSettings(_uiFontSettings),
            GridColumnWidths = ClonePersistedGridColumnWidths(_gridColumnWidths),
            GridColumnDisplayOrder = ClonePersistedGridColumnDisplayOrder(_gridColumnDisplayOrder),
        });
    }

    private static DateTime GetCurrentMonthStartDate()
    {
        var now = DateTime.Today;
        return new DateTime(now.Year, now.Month, 1);
    }

    /// <summary>
    /// Weeks start on Monday. The +7 keeps the value non-negative before the modulo: Sunday is 0,
    /// so (0 - 1 + 7) % 7 = 6 and the date moves back six days; Monday gives 0 and stays put.
    /// </summary>
    private static DateTime GetCurrentWeekStartDate()
    {
        var today = DateTime.Today;
        var daysSinceMonday = ((int)today.DayOfWeek - (int)DayOfWeek.Monday + 7) % 7;
        return today.AddDays(-daysSinceMonday).Date;
    }

    private static DateTime GetCurrentYearStartDate()
    {
        return new DateTime(DateTime.Today.Year, 1, 1);
    }

    /// <summary>
    /// Sets the start date, clears the end date, drops any pending calendar token and selection,
    /// recomputes the next clear step, and reports the result in the status text.
    /// </summary>
    private void ApplyClearDateFilterPreset(DateTime? startDate)
    {
        // The flag is raised only while the two filter properties are assigned. The finally block
        // lowers it even if a setter throws.
        _isApplyingClearDateFilterStep = true;
        try
        {
            StartDateFilter = startDate;
            EndDateFilter = null;
        }
        finally
        {
            _isApplyingClearDateFilterStep = false;
        }

        _pendingDashboardCalendarFilterToken = string.Empty;
        SetDashboardCalendarSelection(null, null, null);
        UpdateClearDateFilterCycleFromCurrentState();
        StatusText = startDate.HasValue
            ? $"Global start date reset to {startDate:yyyy-MM-dd}."
            : "Global date filter cleared.";
    }

    /// <summary>
    /// The clear button alternates between two steps. Only the exact year-to-date state (start
    /// equal to January 1 of this year, with no end date) makes the next step a full clear. Any
    /// other state, including a cleared filter, makes the next step a reset to the year start.
    /// </summary>
    private void UpdateClearDateFilterCycleFromCurrentState()
    {
        var yearStart = GetCurrentYearStartDate();
        var isYearToDatePreset = StartDateFilter.HasValue
            && StartDateFilter.Value.Date == yearStart
            && !EndDateFilter.HasValue;

        _nextClearDateFilterStep = isYearToDatePreset
            ? ClearDateFilterStep.FullyClear
            : ClearDateFilterStep.YearStart;
    }


    /// <summary>
    /// Every theme brush resource is replaced from the palette. The breakdown selection colour
    /// depends on the theme name as well as the palette.
    /// </summary>
    private void ApplyTheme(string themeName)
    {
        var theme = GetTheme(themeName);

        SetThemeBrush("ThemeWindowBackgroundBrush", theme.WindowBackground);
        SetThemeBrush("ThemePanelBackgroundBrush", theme.PanelBackground);
        SetThemeBrush("ThemeCardBackgroundBrush", theme.CardBackground);
        SetThemeBrush("ThemeSubPanelBackgroundBrush", theme.SubPanelBackground);
        SetThemeBrush("ThemeBorderBrush", theme.Border);
        SetThemeBrush("ThemeTextBrush", theme.Text);
        SetThemeBrush("ThemeMutedTextBrush", theme.MutedText);
        SetThemeBrush("ThemeStatusTextBrush", theme.StatusText);
        SetThemeBrush("ThemeAccentBrush", theme.Accent);
        SetThemeBrush("ThemeAccentForegroundBrush", theme.AccentForeground);
        SetThemeBrush("ThemeProfitHeaderBrush", theme.ProfitHeader);
        SetThemeBrush("ThemeWinnersHeaderBrush", theme.WinnersHeader);
        SetThemeBrush("ThemeLosersHeaderBrush", theme.LosersHeader);
        SetThemeBrush("ThemeMonthHeaderBrush", theme.MonthHeader);
        SetThemeBrush("ThemeWeekHeaderBackgroundBrush", theme.WeekHeaderBackground);
        SetThemeBrush("ThemeWeekHeaderTextBrush", theme.WeekHeaderText);
        SetThemeBrush("ThemeBreakdownSelectionBrush", GetBreakdownSelectionColor(themeName, theme));
        // The header buttons get brushes assigned directly from TryFindResource, so they must be
        // repainted after the resources change or they keep the old colours.
        UpdateMainTabHeaderButtons();
    }

    /// <summary>
    /// ConvertFromString throws on an unparseable string, so callers must pass valid colours.
    /// Freezing makes the brush immutable before it is stored. Assigning Resources[key] replaces
    /// the whole resource entry rather than mutating an existing brush.
    /// </summary>
    private void SetThemeBrush(string key, string hexColor)
    {
        var brush = new System.Windows.Media.SolidColorBrush(
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hexColor));
        brush.Freeze();
        Resources[key] = brush;
    }

    /// <summary>
    /// Names are matched exactly and case-sensitively. A null or unrecognised name falls through to
    /// the last, default dark palette. "Custom" is rebuilt from the current custom settings on
    /// every call.
    /// </summary>
    private ThemePalette GetTheme(string? name)
    {
        return name switch
        {
            "AMOLED Black" => new ThemePalette(
                WindowBackground: "#000000",
                PanelBackground: "#000000",
                CardBackground: "#050505",
                SubPanelBackground: "#0B0B0B",
                Border: "#1A1A1A",
                Text: "#F5F5F5",
                MutedText: "#A3A3A3",
                StatusText: "#D4D4D4",
                Accent: "#00E5FF",
                AccentForeground: "#000000",
                ProfitHeader: "#007A87",
                WinnersHeader: "#059669",
                LosersHeader: "#DC2626",
                MonthHeader: "#0E7490",
                WeekHeaderBackground: "#111111",
                WeekHeaderText: "#E5E5E5"),
            "Light" => new ThemePalette(
                WindowBackground: "#E5E7EB",
                PanelBackground: "#FFFFFF",
                CardBackground: "#F8FAFC",
                SubPanelBackground: "#EEF2FF",
                Border: "#94A3B8",
                Text: "#0F172A",
                MutedText: "#1D4ED8",
                StatusText: "#1E3A8A",
                Accent: "#0284C7",
                AccentForeground: "#FFFFFF",
                ProfitHeader: "#0EA5E9",
                WinnersHeader: "#22C55E",
                LosersHeader: "#EF4444",
                MonthHeader: "#0891B2",
                WeekHeaderBackground: "#CBD5E1",
                WeekHeaderText: "#0F172A"),
            "Custom" => BuildCustomThemePalette(_customThemeSettings),
            "Cotton Candy" => new ThemePalette(
                WindowBackground: "#F4FBFF",
                PanelBackground: "#E7F7FF",
                CardBackground: "#FDE5FF",
                SubPanelBackground: "#D7EEFF",
                Border: "#3B82F6",
                Text: "#2E2B66",
                MutedText: "#5D57A6",
                StatusText: "#42408B",
                Accent: "#FF67C4",
                AccentForeground: "#FFFFFF",
                ProfitHeader: "#7C9BFF",
                WinnersHeader: "#16A34A",
                LosersHeader: "#DC2626",
                MonthHeader: "#58BDF5",
                WeekHeaderBackground: "#CCE9FF",
                WeekHeaderText: "#2E2B66"),
            "Rosy Dawn" => new ThemePalette(
                WindowBackground: "#FFF1F2",
                PanelBackground: "#FFE4E6",
                CardBackground: "#FECDD3",
                SubPanelBackground: "#FDA4AF",
                Border: "#E11D48",
                Text: "#881337",
                MutedText: "#9F1239",
                StatusText: "#7F1D1D",
                Accent: "#FB7185",
                AccentForeground: "#FFFFFF",
                ProfitHeader: "#F43F5E",
                WinnersHeader: "#16A34A",
                LosersHeader: "#DC2626",
                MonthHeader: "#E11D48",
                WeekHeaderBackground: "#F9A8B4",
                WeekHeaderText: "#881337"),
            "Velvet Petal" => new ThemePalette(
                WindowBackground: "#2A1022",
                PanelBackground: "#3A1530",
                CardBackground: "#4B1D3E",
                SubPanelBackground: "#32102A",
                Border: "#F472B6",
                Text: "#FCE7F3",
                MutedText: "#F9A8D4",
                StatusText: "#FBCFE8",
                Accent: "#EC4899",
                AccentForeground: "#FFFFFF",
                ProfitHeader: "#DB2777",
                WinnersHeader: "#22C55E",
                LosersHeader: "#EF4444",
                MonthHeader: "#BE185D",
                WeekHeaderBackground: "#5B234C",
                WeekHeaderText: "#FCE7F3"),
            "Bubblegum Pop" => new ThemePalette(
                WindowBackground: "#241033",
                PanelBackground: "#31144A",
                CardBackground: "#4E1F73",
                SubPanelBackground: "#3C1759",
                Border: "#FF4FC8",
                Text: "#FFE5FB",
                MutedText: "#FF9DE8",
                StatusText: "#FFD1F5",
                Accent: "#36E4FF",
                AccentForeground: "#FFFFFF",
                ProfitHeader: "#FF4FC8",
                WinnersHeader: "#16A34A",
                LosersHeader: "#DC2626",
                MonthHeader: "#A855F7",
                WeekHeaderBackground: "#5C2E84",
                WeekHeaderText: "#FFE5FB"),
            "Luxe Blush" => new ThemePalette(
                WindowBackground: "#FDF5F7",
                PanelBackground: "#F8E6EC",
                CardBackground: "#F3D3DF",
                SubPanelBackground: "#EFC2D3",
                Border: "#9D174D",
                Text: "#5A1231",
                MutedText: "#7C1D46",
                StatusText: "#6A1B3B",
                Accent: "#BE185D",
                AccentForeground: "#FFFFFF",
                ProfitHeader: "#DB2777",
                WinnersHeader: "#16A34A",
                LosersHeader: "#B91C1C",
                MonthHeader: "#A21CAF",
                WeekHeaderBackground: "#E8BBCD",
                WeekHeaderText: "#5A1231"),
            "Moonlit Magnolia" => new ThemePalette(
                WindowBackground: "#F8F3FF",
                PanelBackground: "#F0E7FF",
                CardBackground: "#E7D9FF",
                SubPanelBackground: "#DCC8FF",
                Border: "#A855F7",
                Text: "#4C1D95",
                MutedText: "#6D28D9",
                StatusText: "#5B21B6",
                Accent: "#C084FC",
                AccentForeground: "#FFFFFF",
                ProfitHeader: "#A855F7",
                WinnersHeader: "#22C55E",
                LosersHeader: "#EF4444",
                MonthHeader: "#9333EA",
                WeekHeaderBackground: "#D7B8FF",
                WeekHeaderText: "#4C1D95"),
            "Retro Green" => new ThemePalette(
                WindowBackground: "#001A00",
                PanelBackground: "#002B00",
                CardBackground: "#003B00",
                SubPanelBackground: "#001F00",
                Border: "#00AA00",
                Text: "#B7FFB7",
                MutedText: "#C8CE82",
                StatusText: "#A5D98D",
                Accent: "#C97A2A",
                AccentForeground: "#001A00",
                ProfitHeader: "#00A86B",
                WinnersHeader: "#00B35A",
                LosersHeader: "#B91C1C",
                MonthHeader: "#008F5A",
                WeekHeaderBackground: "#004400",
                WeekHeaderText: "#9DFF9D"),
            _ => new ThemePalette(
                WindowBackground: "#1F2937",
                PanelBackground: "#0F172A",
                CardBackground: "#111827",
                SubPanelBackground: "#0B1220",
                Border: "#334155",
                Text: "#E5E7EB",
                MutedText: "#93C5FD",
                StatusText: "#BFDBFE",
                Accent: "#0EA5E9",
                AccentForeground: "#FFFFFF",
                ProfitHeader: "#0369A1",
                WinnersHeader: "#059669",
                LosersHeader: "#DC2626",
                MonthHeader: "#0E7490",
                WeekHeaderBackground: "#334155",
                WeekHeaderText: "#7DD3FC")
        };
    }

    /// <summary>
    /// Only six colours come from the user; each is normalized with a fallback equal to the default
    /// palette's value. The rest are derived: the sub-panel is the midpoint of panel and card,
    /// muted and status text are 35% and 20% of the way toward the accent, and the month and week
    /// headers are darkened accent and border. The winner and loser headers are fixed.
    /// </summary>
    private static ThemePalette BuildCustomThemePalette(CustomThemeSettings settings)
    {
        var windowBackground = NormalizeColor(settings.WindowBackground, "#1F2937");
        var panelBackground = NormalizeColor(settings.PanelBackground, "#0F172A");
        var cardBackground = NormalizeColor(settings.CardBackground, "#111827");
        var border = NormalizeColor(settings.Border, "#334155");
        var text = NormalizeColor(settings.Text, "#E5E7EB");
        var accent = NormalizeColor(settings.Accent, "#0EA5E9");

        var subPanelBackground = BlendColors(panelBackground, cardBackground, 0.5);
        var mutedText = BlendColors(text, accent, 0.35);
        var statusText = BlendColors(text, accent, 0.2);
        var monthHeader = DarkenColor(accent, 0.18);
        var weekHeaderBackground = DarkenColor(border, 0.1);
        var weekHeaderText = text;
        // Dark text is chosen for accents that IsLightColor rates as light, and white text for the
        // rest.
        var accentForeground = IsLightColor(accent) ? "#111111" : "#FFFFFF";

        return new ThemePalette(
            WindowBackground: windowBackground,
            PanelBackground: panelBackground,
            CardBackground: cardBackground,
            SubPanelBackground: subPanelBackground,
            Border: border,
            Text: text,
            MutedText: mutedText,
            StatusText: statusText,
            Accent: accent,
            AccentForeground: accentForeground,
            ProfitHeader: accent,
            WinnersHeader: "#22C55E",
            LosersHeader: "#DC2626",
            MonthHeader: monthHeader,
            WeekHeaderBackground: weekHeaderBackground,
            WeekHeaderText: weekHeaderText);
    }

    /// <summary>
    /// Copies the six colour strings so the saved settings do not share the live instance.
    /// </summary>
    private static CustomThemeSettings CloneCustomThemeSettings(CustomThemeSettings source)
    {
        return new CustomThemeSettings
        {
            WindowBackground = source.WindowBackground,
            PanelBackground = source.PanelBackground,
            CardBackground = source.CardBackground,
            Border = source.Border,
            Text = source.Text,
            Accent = source.Accent,
        };
    }

    /// <summary>
    /// A blank family falls back to Segoe UI. A size outside 9 to 24 falls back to 12 rather than
    /// being clamped, so 30 becomes 12, not 24.
    /// </summary>
    private void ApplyUiFontSettings(UiFontSettings source)
    {
        var family = string.IsNullOrWhiteSpace(source.Family) ? "Segoe UI" : source.Family;
        UiFontFamily = family;
        UiFontSize = source.Size is >= 9 and <= 24 ? source.Size : 12;
        UiFontWeight = source.Bold ? FontWeights.Bold : FontWeights.Normal;
        // All-caps is applied through the visual tree, which only has effect once the window is
        // loaded.
        ApplyAllCapsMode(source.AllCaps);
    }

    private static UiFontSettings CloneUiFontSettings(UiFontSettings source)
    {
        return new UiFontSettings
        {
            Family = source.Family,
            Size = source.Size,
            Bold = source.Bold,
            AllCaps = source.AllCaps,
        };
    }

    /// <summary>
    /// Returns without doing anything before the window is loaded. After disabling, the caches are
    /// cleared once the originals are restored, so the next enable captures the text as it is then.
    /// </summary>
    private void ApplyAllCapsMode(bool enabled)
    {
        if (!IsLoaded)
        {
            return;
        }

        ApplyAllCapsToVisual(this, enabled);
        if (!enabled)
        {
            _allCapsTextBlockOriginal.Clear();
            _allCapsContentOriginal.Clear();
            _allCapsHeaderOriginal.Clear();
        }
    }

    /// <summary>
    /// Recursively visits the element and all its visual children. Three kinds of element are
    /// handled: TextBlocks, and headers or content of controls that hold a plain string. Data-bound
    /// properties are skipped, so a binding is never replaced by a local value.
    /// HeaderedContentControl derives from ContentControl, so both the header branch and the
    /// content branch can apply to the same element.
    /// </summary>
    private void ApplyAllCapsToVisual(DependencyObject? current, bool enabled)
    {
        if (current is null)
        {
            return;
        }

        if (current is TextBlock textBlock
            && !BindingOperations.IsDataBound(textBlock, TextBlock.TextProperty))
        {
            if (enabled)
            {
                // Only the first string seen is cached, so enabling twice does not cache text that
                // is already upper-cased.
                if (!_allCapsTextBlockOriginal.ContainsKey(textBlock))
                {
                    _allCapsTextBlockOriginal[textBlock] = textBlock.Text ?? string.Empty;
                }

                // The upper-case text is built from the cached original, not the current text. A
                // text change made after the first capture is therefore replaced by the cached
                // value.
                textBlock.Text = _allCapsTextBlockOriginal[textBlock].ToUpperInvariant();
            }
            else if (_allCapsTextBlockOriginal.TryGetValue(textBlock, out var original))
            {
                textBlock.Text = original;
            }
        }

        if (current is HeaderedContentControl headeredContentControl
            && headeredContentControl.Header is string headerText
            && !BindingOperations.IsDataBound(headeredContentControl, HeaderedContentControl.HeaderProperty))
        {
            if (enabled)
            {
                if (!_allCapsHeaderOriginal.ContainsKey(headeredContentControl))
                {
                    _allCapsHeaderOriginal[headeredContentControl] = headerText;
                }

                // Same cache-first rule as for TextBlocks, applied to string headers such as tab
                // or group box titles.
                headeredContentControl.Header = _allCapsHeaderOriginal[headeredContentControl].ToUpperInvariant();
            }
            else if (_allCapsHeaderOriginal.TryGetValue(headeredContentControl, out var original))
            {
                headeredContentControl.Header = original;
            }
        }

        if (current is ContentControl contentControl
            && contentControl.Content is string contentText
            && !BindingOperations.IsDataBound(contentControl, ContentControl.ContentProperty))
        {
            if (enabled)
            {
                if (!_allCapsContentOriginal.ContainsKey(contentControl))
                {
                    _allCapsContentOriginal[contentControl] = contentText;
                }

                // Only string content is handled; content that is an element is left alone and
                // reached through the child walk below.
                contentControl.Content = _allCapsContentOriginal[contentControl].ToUpperInvariant();
            }
            else if (_allCapsContentOriginal.TryGetValue(contentControl, out var original))
            {
                contentControl.Content = original;
            }
        }

        // Only visual children are walked, so elements not currently in the visual tree are not
        // visited.
        var count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(current);
        for (var i = 0; i < count; i++)
        {
            ApplyAllCapsToVisual(System.Windows.Media.VisualTreeHelper.GetChild(current, i), enabled);
        }
    }

    /// <summary>
    /// Accepts anything ColorConverter parses, including named colours, and returns #RRGGBB with
    /// alpha dropped. For example, "#80FF0000" becomes "#FF0000" and "Red" becomes "#FF0000". A
    /// null input parses the fallback, and any parse failure returns the fallback unchanged.
    /// </summary>
    private static string NormalizeColor(string? input, string fallbackHex)
    {
        try
        {
            var color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(input ?? fallbackHex);
            return $"#{color.R:X2}{color.G:X2}{color.B:X2}";
        }
        catch
        {
            return fallbackHex;
        }
    }

    /// <summary>
    /// Three named themes use a fixed selection colour. Every other theme reuses its week header
    /// background.
    /// </summary>
    private static string GetBreakdownSelectionColor(string themeName, ThemePalette theme)
    {
        return themeName switch
        {
            "Retro Green" => "#006B2F",
            "Velvet Petal" => "#7A2E66",
            "Bubblegum Pop" => "#8740C0",
            _ => theme.WeekHeaderBackground,
        };
    }

    /// <summary>
    /// Linear blend per channel, with the ratio clamped to 0..1, where 0 returns A and 1 returns B.
    /// For example, text #E5E7EB toward accent #0EA5E9 at 0.35: red 229*0.65 + 14*0.35 = 153.75,
    /// which rounds to 154 (9A). Green and blue give 208 (D0) and 234 (EA), so the result is
    /// #9AD0EA.
    /// </summary>
    private static string BlendColors(string hexA, string hexB, double ratioToB)
    {
        var a = ParseColor(hexA);
        var b = ParseColor(hexB);
        var ratio = Math.Clamp(ratioToB, 0d, 1d);
        var r = (byte)Math.Round(a.R * (1 - ratio) + b.R * ratio);
        var g = (byte)Math.Round(a.G * (1 - ratio) + b.G * ratio);
        var bl = (byte)Math.Round(a.B * (1 - ratio) + b.B * ratio);
        return $"#{r:X2}{g:X2}{bl:X2}";
    }

    /// <summary>
    /// Scales each channel by 1 - amount, clamped to 0..1, so amounts above 1 give black. For
    /// example, #0EA5E9 at 0.18 uses factor 0.82: 14 becomes 11 (0B), 165 becomes 135 (87), 233
    /// becomes 191 (BF), giving #0B87BF.
    /// </summary>
    private static string DarkenColor(string hex, double amount)
    {
        var color = ParseColor(hex);
        var factor = Math.Clamp(1 - amount, 0d, 1d);
        var r = (byte)Math.Round(color.R * factor);
        var g = (byte)Math.Round(color.G * factor);
        var b = (byte)Math.Round(color.B * factor);
        return $"#{r:X2}{g:X2}{b:X2}";
    }

    /// <summary>
    /// Weights the 0-255 channels with 0.2126, 0.7152 and 0.0722, so the luminance also lies in
    /// 0..255. For #0EA5E9 it is about 2.98 + 118.01 + 16.82 = 137.8. The result is compared with
    /// the value of AnalyticsBarHalfWidth.
    /// </summary>
    private static bool IsLightColor(string hex)
    {
        var color = ParseColor(hex);
        var luminance = (0.2126 * color.R) + (0.7152 * color.G) + (0.0722 * color.B);
        return luminance >= AnalyticsBarHalfWidth;
    }

    /// <summary>
    /// No fallback: an unparseable string throws to the caller. The Blend and Darken helpers
    /// receive strings that are already normalized.
    /// </summary>
    private static System.Windows.Media.Color ParseColor(string hex)
    {
        return (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
    }

    /// <summary>
    /// Creates the folder under local application data if needed. Each call overwrites the same
    /// file with the given warnings and returns its full path. IO errors propagate to the caller.
    /// </summary>
    private static string WriteWarningsLog(IReadOnlyList<string> warnings)
    {
        var logFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TradeMetricsApp");
        Directory.CreateDirectory(logFolder);
        var logPath = Path.Combine(logFolder, "last-scan-warnings.txt");
        File.WriteAllLines(logPath, warnings);
        return logPath;
    }

    /// <summary>
    /// Returns false and raises no notification when the default equality comparer finds the value
    /// unchanged. CallerMemberName fills in the calling property's name, so setters can call this
    /// without naming themselves.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Each window change re-evaluates the gesture popup, since whether it shows depends on window
    /// state, activation and the video host's size.
    /// </summary>
    private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateMainVideoGesturePopup();
    }

    private void MainWindow_LocationChanged(object? sender, EventArgs e)
    {
        UpdateMainVideoGesturePopup();
    }

    private void MainWindow_StateChanged(object? sender, EventArgs e)
    {
        UpdateMainVideoGesturePopup();
    }

    private void MainWindow_Activated(object? sender, EventArgs e)
    {
        UpdateMainVideoGesturePopup();
    }

    /// <summary>
    /// Losing activation closes the popup, because the popup check requires an active window.
    /// </summary>
    private void MainWindow_Deactivated(object? sender, EventArgs e)
    {
        UpdateMainVideoGesturePopup();
    }

    /// <summary>
    /// SelectionChanged bubbles up from nested selectors such as lists, grids and combo boxes, so
    /// events whose source is not the main tab control are ignored.
    /// </summary>
    private void MainTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!ReferenceEquals(e.Source, MainTabControl))
        {
            return;
        }

        // The previous tab comes from _lastMainTab rather than the event's removed items, so it
        // stays right while a refused switch is being reverted.
        var previousTabItem = _lastMainTab;
        var nextTabItem = MainTabControl.SelectedItem as TabItem;

        if (!_suppressMainTabSelectionHandling
            && ReferenceEquals(previousTabItem, JournalTab)
            && !ReferenceEquals(nextTabItem, JournalTab)
            && SelectedJournalTrade is not null
            && _journalEditorDirty)
        {
            // The switch away from the Journal tab is refused while unsaved edits are pending and
            // not resolved: Yes saves, No discards them, Cancel stays on the Journal tab.
            if (!ResolvePendingJournalChanges(SelectedJournalTrade, "leaving the Journal tab", refreshCollections: false))
            {
                // The suppression flag stops the SelectionChanged raised by the revert from
                // prompting again. That nested call finds the Journal tab on both sides, so it
                // simply records the Journal tab as the last tab and repaints the headers.
                _suppressMainTabSelectionHandling = true;
                MainTabControl.SelectedItem = previousTabItem;
                _suppressMainTabSelectionHandling = false;
                return;
            }
        }

        // Leaving Trade Review stops a running player. Only a switch away from that tab does this;
        // reselecting the same tab does not.
        if (ReferenceEquals(previousTabItem, TradeReviewTab)
            && !ReferenceEquals(nextTabItem, TradeReviewTab)
            && _player.IsRunning)
        {
            _player.Stop();
        }

        // A null selection is recorded as the Dashboard tab.
        _lastMainTab = nextTabItem ?? DashboardTab;
        UpdateMainTabHeaderButtons();
        UpdateMainVideoGesturePopup();
        if (ReferenceEquals(nextTabItem, JournalTab))
        {
            UpdateJournalPreview();
        }
    }

    /// <summary>
    /// Maps the button's Tag string to a tab; an unknown or missing tag is ignored.
    /// </summary>
    private void MainTabHeaderButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button)
        {
            return;
        }

        var tag = Convert.ToString(button.Tag);
        TabItem? target = tag switch
        {
            "DashboardTab" => DashboardTab,
            "ProfitTrifectaTab" => ProfitTrifectaTab,
            "SymbolsTab" => SymbolsTab,
            "AnalyticsTab" => AnalyticsTab,
            "BreakdownsTab" => BreakdownsTab,
            "TradeReviewTab" => TradeReviewTab,
            "JournalTab" => JournalTab,
            _ => null,
        };
        if (target is null)
        {
            return;
        }

        // Setting SelectedItem runs the selection handler, which may refuse the switch. The
        // repaint below then reflects whichever tab actually ended up selected.
        MainTabControl.SelectedItem = target;
        UpdateMainTabHeaderButtons();
    }

    /// <summary>
    /// Returns when MainTabControl is still null, so calls made before the named controls exist do
    /// nothing. The selected button gets the accent background and foreground in bold; the others
    /// get the sub-panel background and muted text in semi-bold.
    /// </summary>
    private void UpdateMainTabHeaderButtons()
    {
        if (MainTabControl is null)
        {
            return;
        }

        var entries = new[]
        {
            (Button: MainTabButtonDashboard, Tab: DashboardTab),
            (Button: MainTabButtonProfitTrifecta, Tab: ProfitTrifectaTab),
            (Button: MainTabButtonSymbols, Tab: SymbolsTab),
            (Button: MainTabButtonAnalytics, Tab: AnalyticsTab),
            (Button: MainTabButtonBreakdowns, Tab: BreakdownsTab),
            (Button: MainTabButtonTradeReview, Tab: TradeReviewTab),
            (Button: MainTabButtonJournal, Tab: JournalTab),
        };

        var activeBg = TryFindResource("ThemeSubPanelBackgroundBrush") as System.Windows.Media.Brush;
        var selectedBg = TryFindResource("ThemeAccentBrush") as System.Windows.Media.Brush;
        var borderBrush = TryFindResource("ThemeBorderBrush") as System.Windows.Media.Brush;
        var mutedForeground = TryFindResource("ThemeMutedTextBrush") as System.Windows.Media.Brush;
        var selectedForeground = TryFindResource("ThemeAccentForegroundBrush") as System.Windows.Media.Brush;

        foreach (var entry in entries)
        {
            var button = entry.Button;
            if (button is null)
            {
                continue;
            }

            var isSelected = ReferenceEquals(MainTabControl.SelectedItem, entry.Tab);
            // Brushes are only assigned when the resource lookups succeed, so a missing resource
            // leaves the button's current brush in place.
            if (selectedBg is not null && activeBg is not null)
            {
                button.Background = isSelected ? selectedBg : activeBg;
            }

            if (borderBrush is not null)
            {
                button.BorderBrush = borderBrush;
            }

            if (selectedForeground is not null && mutedForeground is not null)
            {
                button.Foreground = isSelected ? selectedForeground : mutedForeground;
            }

            button.FontWeight = isSelected ? FontWeights.Bold : FontWeights.SemiBold;
        }
    }

    private void MainVideoHostBorder_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateMainVideoGesturePopup();
    }

    /// <summary>
    /// A left double-click opens fullscreen on one monitor. It counts as a double-click either from
    /// ClickCount or when this click lands within the system double-click time of the last recorded
    /// single click. For example, with a 500 ms limit, clicks at ticks 10,000 and 10,300 give a
    /// delta of 300 and qualify.
    /// </summary>
    private void MainVideoGestureHitArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (!CanUseEmbeddedVideoGestures(requireActiveWindow: false))
        {
            return;
        }

        var isDoubleClick = e.ClickCount >= 2;
        if (!isDoubleClick)
        {
            var now = Environment.TickCount64;
            var delta = now - _lastEmbeddedGestureLeftTick;
            // long.MinValue means no earlier click is recorded. The delta >= 0 check rejects tick
            // values that went backwards.
            isDoubleClick = _lastEmbeddedGestureLeftTick != long.MinValue
                            && delta >= 0
                            && delta <= System.Windows.Forms.SystemInformation.DoubleClickTime;
            if (!isDoubleClick)
            {
                _lastEmbeddedGestureLeftTick = now;
            }
        }

        if (isDoubleClick)
        {
            // The timestamp is reset after a double-click, so a third quick click starts a new
            // pair instead of triggering again.
            _lastEmbeddedGestureLeftTick = long.MinValue;
            e.Handled = true;
            TryOpenFullscreenFromGesture(allMonitors: false, requireActiveWindow: false);
        }
    }

    private void MainVideoGestureHitArea_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Right-button down is routed through the up handler, so fullscreen over all monitors
        // opens on the press; the gesture debounce drops the repeat from the up event.
        MainVideoGestureHitArea_MouseRightButtonUp(sender, e);
    }

    /// <summary>
    /// Opens fullscreen across all monitors and marks the event handled. Like the left button, it
    /// does not require the window to be active.
    /// </summary>
    private void MainVideoGestureHitArea_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!CanUseEmbeddedVideoGestures(requireActiveWindow: false))
        {
            return;
        }

        e.Handled = true;
        TryOpenFullscreenFromGesture(allMonitors: true, requireActiveWindow: false);
    }

    /// <summary>
    /// The popup is shown only when the window is loaded, active and not minimized, Trade Review is
    /// selected with a running player or a video path, and the host is visible and larger than 4
    /// pixels in both directions. When shown, the hit area is resized to cover the host exactly.
    /// </summary>
    private void UpdateMainVideoGesturePopup()
    {
        if (!IsLoaded)
        {
            return;
        }

        var shouldShow = CanUseEmbeddedVideoGestures(requireActiveWindow: true)
                         && WindowState != WindowState.Minimized
                         && MainVideoHostBorder.IsVisible
                         && MainVideoHostBorder.ActualWidth > 4
                         && MainVideoHostBorder.ActualHeight > 4;

        if (!shouldShow)
        {
            MainVideoGesturePopup.IsOpen = false;
            return;
        }

        MainVideoGestureHitArea.Width = MainVideoHostBorder.ActualWidth;
        MainVideoGestureHitArea.Height = MainVideoHostBorder.ActualHeight;
        MainVideoGesturePopup.IsOpen = true;
    }

    /// <summary>
    /// With requireActiveWindow set, an inactive window disables gestures. The click handlers pass
    /// false, so a click on an inactive window still works. Otherwise gestures need the Trade
    /// Review tab selected and either a running player or a video path available for fullscreen.
    /// </summary>
    private bool CanUseEmbeddedVideoGestures(bool requireActiveWindow = true)
    {
        if (requireActiveWindow && !IsActive)
        {
            return false;
        }

        return ReferenceEquals(MainTabControl.SelectedItem, TradeReviewTab)
               && (_player.IsRunning || HasVideoPathForFullscreenGesture());
    }
}
