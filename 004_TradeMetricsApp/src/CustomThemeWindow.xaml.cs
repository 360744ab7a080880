using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TradeMetricsApp.Models;

namespace TradeMetricsApp;

/// <summary>
/// Edits the six custom theme colours. Every edit is sent to PreviewChanged; SelectedSettings holds
/// the result once the dialog returns true.
/// </summary>
public partial class CustomThemeWindow : Window
{
    private readonly bool _suppressEvents = true;

    public CustomThemeSettings SelectedSettings { get; private set; }

    public event Action<CustomThemeSettings>? PreviewChanged;

    public CustomThemeWindow(CustomThemeSettings current)
    {
        InitializeComponent();
        SelectedSettings = current ?? new CustomThemeSettings();
        WindowBackgroundBox.Text = SelectedSettings.WindowBackground ?? string.Empty;
        PanelBackgroundBox.Text = SelectedSettings.PanelBackground ?? string.Empty;
        CardBackgroundBox.Text = SelectedSettings.CardBackground ?? string.Empty;
        BorderBox.Text = SelectedSettings.Border ?? string.Empty;
        TextColorBox.Text = SelectedSettings.Text ?? string.Empty;
        AccentBox.Text = SelectedSettings.Accent ?? string.Empty;
        _suppressEvents = false;
        UpdateSwatches();
    }

    private void Color_Changed(object sender, TextChangedEventArgs e)
    {
        if (_suppressEvents) return;
        SyncFromControls();
        UpdateSwatches();
        PreviewChanged?.Invoke(Read());
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        SyncFromControls();
        DialogResult = true;
    }

    private void SyncFromControls() => SelectedSettings = Read();

    private CustomThemeSettings Read() => new()
    {
        WindowBackground = WindowBackgroundBox.Text.Trim(),
        PanelBackground = PanelBackgroundBox.Text.Trim(),
        CardBackground = CardBackgroundBox.Text.Trim(),
        Border = BorderBox.Text.Trim(),
        Text = TextColorBox.Text.Trim(),
        Accent = AccentBox.Text.Trim()
    };

    private void UpdateSwatches()
    {
        WindowBackgroundSwatch.Background = ToBrush(WindowBackgroundBox.Text);
        PanelBackgroundSwatch.Background = ToBrush(PanelBackgroundBox.Text);
        CardBackgroundSwatch.Background = ToBrush(CardBackgroundBox.Text);
        BorderSwatch.Background = ToBrush(BorderBox.Text);
        TextSwatch.Background = ToBrush(TextColorBox.Text);
        AccentSwatch.Background = ToBrush(AccentBox.Text);
    }

    /// <summary>An unreadable colour shows an empty swatch.</summary>
    private static Brush ToBrush(string text)
    {
        try
        {
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(text.Trim()));
        }
        catch (Exception ex) when (ex is FormatException or NotSupportedException or NullReferenceException)
        {
            return Brushes.Transparent;
        }
    }
}
