/*
 * Dialog for editing the UI font. It copies the incoming settings, fills the family list and the
 * other controls from them, and rebuilds SelectedSettings from the controls on each change. Every
 * change refreshes the local preview and raises PreviewChanged with a copy, so a caller can show
 * the font live. Save syncs once more and closes with a true result.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TradeMetricsApp.Models;

namespace TradeMetricsApp;

public partial class FontSettingsWindow : Window
{
    private const string PreviewSampleText = "The quick brown fox jumps over 12345.";
    /// <summary>
    /// Names are offered as listed, and nothing checks whether each one is installed.
    /// </summary>
    private static readonly string[] CuratedFonts =
    {
        "Segoe UI", "Arial", "Anonymous Pro", "Ananias", "Aprila", "Abril Fatface", "Bahnschrift", "Belleza", "Biski",
        "Book Antiqua", "Calibri", "Calibri Light", "Cambria", "Candara", "Century Gothic",
        "Consolas", "Constantia", "Copperplate Gothic", "Courier New", "Corbel",
        "Franklin Gothic Medium", "Garamond", "Georgia", "ITC Benguiat", "Lovelo",
        "Lulu Font TH", "Open Sauce One", "Open Sauce Sans", "Open Sauce", "Lucida Sans Unicode",
        "Microsoft Sans Serif", "Palatino Linotype", "Proxima Nova", "Sanchez", "Sitka Text",
        "Tahoma", "TT Drugs", "Times New Roman", "Trebuchet MS", "Verdana", "Yeseva One",
        "Segoe UI Variable Display"
    };
    /// <summary>
    /// Starts true so that control events raised while the constructor fills the controls are
    /// ignored until setup finishes.
    /// </summary>
    private bool _suppressEvents = true;

    public UiFontSettings SelectedSettings { get; private set; } = new();
    public event Action<UiFontSettings>? PreviewChanged;

    public FontSettingsWindow(UiFontSettings current)
    {
        InitializeComponent();
        SelectedSettings = Clone(current);
        var installedFamilies = CuratedFonts
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (installedFamilies.Count == 0)
        {
            installedFamilies.Add("Segoe UI");
        }
        var selectedFamily = string.IsNullOrWhiteSpace(current.Family) ? "Segoe UI" : current.Family;
        // A saved family outside the list is added and the list is re-sorted, so the current
        // choice stays selectable. The match ignores case, so "arial" matches "Arial".
        if (!installedFamilies.Contains(selectedFamily, StringComparer.OrdinalIgnoreCase))
        {
            installedFamilies.Add(selectedFamily);
            installedFamilies = installedFamilies.OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
        }

        foreach (var family in installedFamilies)
        {
            FontFamilyCombo.Items.Add(family);
        }

        FontFamilyCombo.Text = selectedFamily;
        // Sizes outside 9–24 reset to 12, not to the nearest bound. For example, 30 becomes 12.
        var clampedSize = current.Size is >= 9 and <= 24 ? current.Size : 12;
        FontSizeSlider.Value = clampedSize;
        UpdateSizeLabel(clampedSize);
        BoldCheckBox.IsChecked = current.Bold;
        AllCapsCheckBox.IsChecked = current.AllCaps;
        _suppressEvents = false;
        SyncFromControls();
        ApplyPreview();
    }

    private void FontControl_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppressEvents) return;
        SyncFromControls();
        UpdateSizeLabel(FontSizeSlider.Value);
        ApplyPreview();
        PreviewChanged?.Invoke(Clone(SelectedSettings));
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        SyncFromControls();
        DialogResult = true;
    }

    private void SyncFromControls()
    {
        // Returns early and leaves SelectedSettings unchanged if any named control is still null,
        // as can happen when a handler fires while InitializeComponent is building the window.
        if (FontFamilyCombo == null || FontSizeSlider == null || BoldCheckBox == null || AllCapsCheckBox == null) return;
        var family = FontFamilyCombo.Text?.Trim();
        if (string.IsNullOrWhiteSpace(family))
        {
            family = "Segoe UI";
        }
        // This stores the raw slider value, which may be fractional. Only the label rounds it.
        var size = FontSizeSlider.Value;
        var bold = BoldCheckBox.IsChecked == true;
        var allCaps = AllCapsCheckBox.IsChecked == true;
        SelectedSettings = new UiFontSettings
        {
            Family = family!,
            Size = size,
            Bold = bold,
            AllCaps = allCaps
        };
    }

    private void ApplyPreview()
    {
        try
        {
            // If the FontFamily constructor throws for this name, the preview falls back to Segoe
            // UI, but SelectedSettings keeps the typed name.
            PreviewText.FontFamily = new System.Windows.Media.FontFamily(SelectedSettings.Family);
        }
        catch
        {
            PreviewText.FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
        }
        PreviewText.FontSize = SelectedSettings.Size;
        PreviewText.FontWeight = SelectedSettings.Bold ? FontWeights.Bold : FontWeights.Normal;
        PreviewText.Text = SelectedSettings.AllCaps ? PreviewSampleText.ToUpperInvariant() : PreviewSampleText;
    }

    private void UpdateSizeLabel(double value)
    {
        // The label shows a whole number. For example, 12.6 shows as 13.
        FontSizeValueText.Text = $"{Math.Round(value):0}";
    }

    private static UiFontSettings Clone(UiFontSettings input) => new()
    {
        Family = input.Family,
        Size = input.Size,
        Bold = input.Bold,
        AllCaps = input.AllCaps
    };
}
