using System.Text;
using System.Xml.Linq;

namespace TradeMetricsApp.Models;

/// <summary>
/// One closed trade read from a workbook. A class, not a record: the main window tells trades apart
/// by reference. Reason and note are edited in the app; the rest comes from the sheet.
/// </summary>
public sealed class TradeRecord
{
    private const string RichNotePrefix = "TMJ-RICH-1:";

    /// <summary>Date and time of day of the trade.</summary>
    public DateTime TradeDate { get; init; }

    public string Symbol { get; init; } = string.Empty;

    /// <summary>The sheet's own side text, such as "S", "SELL", "B" or "COVER".</summary>
    public string Side { get; init; } = string.Empty;

    public decimal NetPnl { get; init; }

    /// <summary>A ratio: 0.05 is 5 %.</summary>
    public decimal? PnlPercent { get; init; }

    public int Quantity { get; init; }

    public decimal? EntryPrice { get; init; }

    public decimal? ExitPrice { get; init; }

    public TimeSpan? HoldTime { get; init; }

    /// <summary>Full path of the workbook the trade was read from.</summary>
    public string SourceFile { get; init; } = string.Empty;

    public string SourceSheetName { get; init; } = string.Empty;

    /// <summary>1-based row of the trade in its sheet.</summary>
    public int SourceRowNumber { get; init; }

    public string EntryReason { get; set; } = string.Empty;

    /// <summary>Plain text, or rich content as "TMJ-RICH-1:" + base64 of the editor's XAML.</summary>
    public string EntryNote { get; set; } = string.Empty;

    public string PnlPercentDisplay => PnlPercent?.ToString("P2") ?? "N/A";

    /// <summary>The note as plain text; a rich note's paragraphs become lines.</summary>
    public string EntryNotePreview => ToPlainText(EntryNote);

    private static string ToPlainText(string? note)
    {
        if (string.IsNullOrWhiteSpace(note))
        {
            return string.Empty;
        }

        if (!note!.StartsWith(RichNotePrefix, StringComparison.Ordinal))
        {
            return note.Trim();
        }

        try
        {
            var xaml = Encoding.UTF8.GetString(Convert.FromBase64String(note.Substring(RichNotePrefix.Length)));
            var root = XDocument.Parse(xaml).Root!;
            var paragraphs = root.Descendants().Where(e => e.Name.LocalName == "Paragraph").ToList();
            var blocks = paragraphs.Count > 0 ? paragraphs : new List<XElement> { root };
            return string.Join("\n", blocks.Select(RunText)).Trim();
        }
        catch (Exception ex) when (ex is FormatException or System.Xml.XmlException)
        {
            return string.Empty;
        }
    }

    private static string RunText(XElement block) => string.Concat(block.Descendants().Select(e => e.Name.LocalName switch
    {
        "Run" => (string?)e.Attribute("Text") ?? e.Value,
        "LineBreak" => "\n",
        _ => string.Empty
    }));
}
