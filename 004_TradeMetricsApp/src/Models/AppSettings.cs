namespace TradeMetricsApp.Models;

/// <summary>The app's saved settings (settings.json under %LOCALAPPDATA%\TradeMetricsApp).</summary>
public sealed class AppSettings
{
    public string BaseFolder { get; init; } = string.Empty;

    /// <summary>Comma-separated folder names that the scan skips.</summary>
    public string ExcludedFolders { get; init; } = string.Empty;

    public string ThemeName { get; init; } = string.Empty;

    public List<string> TradeReasons { get; init; } = new();

    public string JournalTemplate { get; init; } = string.Empty;

    public CustomThemeSettings? CustomTheme { get; init; }

    public UiFontSettings? UiFont { get; init; }

    /// <summary>Column widths per grid name.</summary>
    public Dictionary<string, List<double>>? GridColumnWidths { get; init; }

    /// <summary>Column display index per header, per grid name.</summary>
    public Dictionary<string, Dictionary<string, int>>? GridColumnDisplayOrder { get; init; }
}

public sealed class UiFontSettings
{
    public string Family { get; init; } = "Segoe UI";

    /// <summary>Points; values outside 9–24 are read as 12.</summary>
    public double Size { get; init; } = 12;

    public bool Bold { get; init; }

    public bool AllCaps { get; init; }
}

/// <summary>The six colours of the custom theme as hex strings; blanks fall back to the defaults.</summary>
public sealed class CustomThemeSettings
{
    public string? WindowBackground { get; init; } = "#1F2937";
    public string? PanelBackground { get; init; } = "#0F172A";
    public string? CardBackground { get; init; } = "#111827";
    public string? Border { get; init; } = "#334155";
    public string? Text { get; init; } = "#E5E7EB";
    public string? Accent { get; init; } = "#0EA5E9";
}
