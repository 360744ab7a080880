/*
 * Dialog for editing a journal template, prefilled with the current template or, when that is
 * blank, the default. Reset restores the default, and the caller reads TemplateText after Save
 * sets DialogResult to true.
 */
using System.Windows;
using System.Windows.Controls;

namespace TradeMetricsApp;

public partial class JournalTemplateWindow : Window
{
    private readonly string _defaultTemplate;

    public JournalTemplateWindow(string currentTemplate, string defaultTemplate)
    {
        InitializeComponent();
        _defaultTemplate = defaultTemplate ?? string.Empty;
        TemplateTextBox.Text = string.IsNullOrWhiteSpace(currentTemplate)
            ? _defaultTemplate
            : currentTemplate;

        Loaded += (_, _) =>
        {
            TemplateTextBox.Focus();
            // A zero-length selection at the end puts the caret after the text, so typing appends
            // instead of replacing.
            TemplateTextBox.Select(TemplateTextBox.Text.Length, 0);
        };
    }

    public string TemplateText => TemplateTextBox.Text ?? string.Empty;

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        TemplateTextBox.Text = _defaultTemplate;
        TemplateTextBox.Focus();
        TemplateTextBox.Select(TemplateTextBox.Text.Length, 0);
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult closes a window shown with ShowDialog and passes the result back to
        // the caller.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
