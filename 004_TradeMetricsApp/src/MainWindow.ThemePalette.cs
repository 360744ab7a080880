/*
 * Declares an immutable record, nested in the main window class, that groups sixteen named string
 * values for theme surfaces, borders, text, accent and report headers.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using BrushPath = System.Windows.Shapes.Path;
using WpfImage = System.Windows.Controls.Image;
using System.ComponentModel;
using System.Windows.Threading;

namespace TradeMetricsApp;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// The positional constructor takes all sixteen values in this order and exposes them as
    /// init-only properties, so two palettes with equal strings compare equal and a changed copy is
    /// made with a with expression.
    /// </summary>
    private sealed record ThemePalette(
        string WindowBackground,
        string PanelBackground,
        string CardBackground,
        string SubPanelBackground,
        string Border,
        string Text,
        string MutedText,
        string StatusText,
        string Accent,
        string AccentForeground,
        string ProfitHeader,
        string WinnersHeader,
        string LosersHeader,
        string MonthHeader,
        string WeekHeaderBackground,
        string WeekHeaderText);
}
