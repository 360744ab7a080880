/*
 * Dialog for editing a rich-text journal note. It opens with the given content or, when that is
 * blank, with the template, which itself falls back to the default. JournalContentSerializer
 * converts the text into a document on load and back into a string whenever NoteText is read. The
 * toolbar toggles bold, italic and underline or sets the font size. After each toolbar action or
 * selection change, the toggle buttons are set again from the selection. The template editor can
 * replace the template, and Save sets DialogResult.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace TradeMetricsApp;

public partial class NotePromptWindow : Window
{
    /// <summary>
    /// Null becomes an empty string, so it can still be passed on to the template editor.
    /// </summary>
    private readonly string _defaultTemplate;
    /// <summary>
    /// Replaced when the template editor is accepted and exposed through TemplateContent.
    /// </summary>
    private string _templateContent;

    public NotePromptWindow(string initialContent, string templateContent, string defaultTemplate)
    {
        InitializeComponent();

        _defaultTemplate = defaultTemplate ?? string.Empty;
        _templateContent = string.IsNullOrWhiteSpace(templateContent) ? _defaultTemplate : templateContent;

        var contentToLoad = string.IsNullOrWhiteSpace(initialContent) ? _templateContent : initialContent;
        JournalRichTextBox.Document = JournalContentSerializer.DeserializeToDocument(contentToLoad);

        Loaded += (_, _) =>
        {
            // Index 1 picks the second size item. The change raises SelectionChanged, which
            // applies that size.
            FontSizeComboBox.SelectedIndex = 1;
            JournalRichTextBox.Focus();
            // Puts the caret at the end, so typing continues after the loaded text.
            JournalRichTextBox.CaretPosition = JournalRichTextBox.Document.ContentEnd;
            SyncFormattingButtons();
        };
    }

    /// <summary>
    /// Serializes the document afresh on every read.
    /// </summary>
    public string NoteText => JournalContentSerializer.SerializeDocument(JournalRichTextBox.Document);

    public string TemplateContent => _templateContent;

    #region Toolbar Handlers

    private void BoldButton_Click(object sender, RoutedEventArgs e)
    {
        // The command targets the RichTextBox. Focus is then handed back to it, because the
        // toolbar click took focus away.
        EditingCommands.ToggleBold.Execute(null, JournalRichTextBox);
        JournalRichTextBox.Focus();
        SyncFormattingButtons();
    }

    private void ItalicButton_Click(object sender, RoutedEventArgs e)
    {
        EditingCommands.ToggleItalic.Execute(null, JournalRichTextBox);
        JournalRichTextBox.Focus();
        SyncFormattingButtons();
    }

    private void UnderlineButton_Click(object sender, RoutedEventArgs e)
    {
        EditingCommands.ToggleUnderline.Execute(null, JournalRichTextBox);
        JournalRichTextBox.Focus();
        SyncFormattingButtons();
    }

    private void FontSizeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Leaves the text unchanged when the selected item is not a ComboBoxItem or its content
        // does not parse as a number.
        if (FontSizeComboBox.SelectedItem is not ComboBoxItem item ||
            !double.TryParse(item.Content?.ToString(), out var fontSize))
        {
            return;
        }

        JournalRichTextBox.Selection.ApplyPropertyValue(TextElement.FontSizeProperty, fontSize);
        JournalRichTextBox.Focus();
    }

    private void JournalRichTextBox_SelectionChanged(object sender, RoutedEventArgs e)
    {
        SyncFormattingButtons();
    }

    #endregion

    #region Template and Save Handlers

    private void Template_Click(object sender, RoutedEventArgs e)
    {
        var editorWindow = new JournalTemplateWindow(_templateContent, _defaultTemplate)
        {
            Owner = this
        };

        // Cancel or close leaves both the template and the note unchanged.
        var result = editorWindow.ShowDialog();
        if (result != true)
        {
            return;
        }

        // The previous template is kept so it can be compared below.
        var oldTemplate = _templateContent;
        _templateContent = editorWindow.TemplateText;

        // Replace the journal only when it is empty or still holds the previous template.
        var journalPlainText = JournalContentSerializer.ToPlainText(NoteText);
        // Compares the trimmed plain text ordinally. Formatting differences are ignored, but any
        // change to the wording keeps the user's note.
        if (string.IsNullOrWhiteSpace(journalPlainText) ||
            string.Equals(journalPlainText.Trim(), oldTemplate.Trim(), StringComparison.Ordinal))
        {
            JournalRichTextBox.Document = JournalContentSerializer.DeserializeToDocument(_templateContent);
            JournalRichTextBox.Focus();
            JournalRichTextBox.CaretPosition = JournalRichTextBox.Document.ContentEnd;
        }
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        // Builds an empty plain-text document rather than loading the template.
        JournalRichTextBox.Document = JournalContentSerializer.CreatePlainTextDocument(string.Empty);
        JournalRichTextBox.Focus();
        SyncFormattingButtons();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult closes the window and makes ShowDialog return true.
        DialogResult = true;
    }

    #endregion

    #region Formatting State Sync

    private void SyncFormattingButtons()
    {
        BoldButton.IsChecked = IsSelectionPropertyActive(TextElement.FontWeightProperty, FontWeights.Bold);
        ItalicButton.IsChecked = IsSelectionPropertyActive(TextElement.FontStyleProperty, FontStyles.Italic);
        UnderlineButton.IsChecked = IsUnderlineActive();
    }

    /// <summary>
    /// A selection with mixed values returns UnsetValue, so its button shows as unchecked.
    /// </summary>
    private bool IsSelectionPropertyActive(DependencyProperty property, object expectedValue)
    {
        var value = JournalRichTextBox.Selection.GetPropertyValue(property);
        return value != DependencyProperty.UnsetValue && Equals(value, expectedValue);
    }

    private bool IsUnderlineActive()
    {
        // Any non-empty decoration collection counts as active. A mixed selection returns
        // UnsetValue, the cast turns it into null, and the button shows off.
        var value = JournalRichTextBox.Selection.GetPropertyValue(Inline.TextDecorationsProperty) as TextDecorationCollection;
        return value is not null && (value == TextDecorations.Underline || value.Count > 0);
    }

    #endregion
}
