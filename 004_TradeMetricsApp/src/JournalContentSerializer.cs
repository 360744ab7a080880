/*
 * Converts journal entries between a WPF FlowDocument and a stored string. Saving writes the
 * document as XAML, encodes it as UTF-8 then Base64, and puts a marker prefix in front. Reading
 * checks for that prefix, decodes and parses the XAML. If any step fails, the stored string is
 * treated as plain text with one paragraph per line.
 */
using System;
using System.Text;
using System.Windows.Documents;
using System.Windows.Markup;

namespace TradeMetricsApp;

public static class JournalContentSerializer
{
    /// <summary>
    /// Marks encoded rich content apart from plain text; it must appear at position zero, compared
    /// ordinally.
    /// </summary>
    private const string RichPrefix = "TMJ-RICH-1:";

    public static string SerializeDocument(FlowDocument? document)
    {
        if (document == null)
        {
            return string.Empty;
        }

        // Checking the text first makes a document of only empty paragraphs store as an empty
        // string rather than as XAML.
        var plain = new TextRange(document.ContentStart, document.ContentEnd).Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(plain))
        {
            return string.Empty;
        }

        try
        {
            var xaml = XamlWriter.Save(document);
            var bytes = Encoding.UTF8.GetBytes(xaml);
            return RichPrefix + Convert.ToBase64String(bytes);
        }
        catch
        {
            // If saving the XAML throws, the trimmed text is kept without formatting; later reads
            // find no prefix and load it as plain text.
            return plain;
        }
    }

    public static FlowDocument DeserializeToDocument(string? storedContent)
    {
        if (TryDecodeRichXaml(storedContent, out var xaml))
        {
            try
            {
                if (XamlReader.Parse(xaml) is FlowDocument restored)
                {
                    return restored;
                }
            }
            catch
            {
                // Fall through to plain-text rendering.
            }
        }

        // Reached when there is no valid prefix, the decoding fails, or the parsed root is not a
        // FlowDocument.
        return CreatePlainTextDocument(ToPlainText(storedContent));
    }

    public static string ToPlainText(string? storedContent)
    {
        if (string.IsNullOrWhiteSpace(storedContent))
        {
            return string.Empty;
        }

        if (TryDecodeRichXaml(storedContent, out var xaml))
        {
            try
            {
                if (XamlReader.Parse(xaml) is FlowDocument doc)
                {
                    var text = new TextRange(doc.ContentStart, doc.ContentEnd).Text;
                    return text?.Trim() ?? string.Empty;
                }
            }
            catch
            {
                // Fall through to raw text.
            }
        }

        return storedContent.Trim();
    }

    public static FlowDocument CreatePlainTextDocument(string? text)
    {
        var document = new FlowDocument { PagePadding = new System.Windows.Thickness(0) };
        var content = text ?? string.Empty;
        if (string.IsNullOrEmpty(content))
        {
            document.Blocks.Add(new Paragraph());
            return document;
        }

        // Normalizing CRLF first keeps stray "\r" out of the runs, so "a\r\nb" becomes the two
        // paragraphs "a" and "b".
        var lines = content.Replace("\r\n", "\n").Split('\n');
        foreach (var line in lines)
        {
            document.Blocks.Add(new Paragraph(new Run(line)));
        }

        return document;
    }

    private static bool TryDecodeRichXaml(string? storedContent, out string xaml)
    {
        xaml = string.Empty;
        if (string.IsNullOrWhiteSpace(storedContent) ||
            !storedContent.StartsWith(RichPrefix, StringComparison.Ordinal))
        {
            return false;
        }

        try
        {
            var encoded = storedContent[RichPrefix.Length..];
            var bytes = Convert.FromBase64String(encoded);
            xaml = Encoding.UTF8.GetString(bytes);
            // A prefix followed by nothing decodes to empty and returns false.
            return !string.IsNullOrWhiteSpace(xaml);
        }
        catch
        {
            xaml = string.Empty;
            return false;
        }
    }
}
