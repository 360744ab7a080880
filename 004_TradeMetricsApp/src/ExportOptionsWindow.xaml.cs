/*
 * Modal dialog that collects which report sections to export and whether to open the file
 * afterward. Callers read the Include and OpenAfterExport properties after ShowDialog returns
 * true. Export will not close the dialog until at least one section box is checked.
 */
using System.Windows;

namespace TradeMetricsApp;

public partial class ExportOptionsWindow : Window
{
    public ExportOptionsWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// A checkbox in the indeterminate (null) state counts as unchecked, the same as false.
    /// </summary>
    public bool IncludeOverview => OverviewCheckBox.IsChecked == true;
    public bool IncludeTrades => TradesCheckBox.IsChecked == true;
    public bool IncludeTickers => TickersCheckBox.IsChecked == true;
    public bool IncludeDayActivity => DayActivityCheckBox.IsChecked == true;
    public bool IncludeAnalytics => AnalyticsCheckBox.IsChecked == true;
    public bool OpenAfterExport => OpenAfterExportCheckBox.IsChecked == true;

    /// <summary>
    /// OpenAfterExport is not part of this test, so checking only that box cannot enable an export.
    /// </summary>
    public bool HasAnySelection => IncludeOverview || IncludeTrades || IncludeTickers || IncludeDayActivity || IncludeAnalytics;

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        OverviewCheckBox.IsChecked = true;
        TradesCheckBox.IsChecked = true;
        TickersCheckBox.IsChecked = true;
        DayActivityCheckBox.IsChecked = true;
        AnalyticsCheckBox.IsChecked = true;
    }

    private void ClearAll_Click(object sender, RoutedEventArgs e)
    {
        OverviewCheckBox.IsChecked = false;
        TradesCheckBox.IsChecked = false;
        TickersCheckBox.IsChecked = false;
        DayActivityCheckBox.IsChecked = false;
        AnalyticsCheckBox.IsChecked = false;
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        if (!HasAnySelection)
        {
            MessageBox.Show(this, "Choose at least one section to export.", "Nothing Selected", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Setting DialogResult closes the window and makes ShowDialog return true.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
