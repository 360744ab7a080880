/*
 * Shows a modal end-of-run summary; both buttons close it with a true result, so callers read
 * CloseApplicationRequested to tell them apart.
 */
using System.Windows;
using System.Windows.Controls;

namespace TradeVideoCutter.WpfApp.Dialogs;

public partial class RunCompleteDialog : Window
{
    public bool CloseApplicationRequested { get; private set; }

    public RunCompleteDialog(string sessionFolder, int clipsOk, int clipsFailed)
    {
        InitializeComponent();
        SummaryText.Text =
            $"Finished.\n\nSession folder:\n{sessionFolder}\n\nClips ok={clipsOk}, failed={clipsFailed}";
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }

    private void CloseAppButton_Click(object sender, RoutedEventArgs e)
    {
        // Set before DialogResult, because assigning DialogResult closes the window.
        CloseApplicationRequested = true;
        DialogResult = true;
    }
}
