/*
 * Builds and shows modal message boxes as fixed-layout WinForms dialogs that carry the
 * executable's own window icon. Every ShowMessage and ShowQuestion call goes through
 * CreateDialogForm. That method picks one of three size tiers from the text's shape, measures the
 * wrapped text, clamps its height and lays out the icon, text and buttons around it. The
 * application icon is extracted from the executable on first use and kept in a static field shared
 * by all dialogs.
 */
namespace BelsaLia.Updater;

internal static class UpdaterDialogs
{
    private static Icon? _cachedIcon;

    /// <summary>
    /// A null result is not stored, so when extraction fails, each access tries again.
    /// </summary>
    public static Icon? AppIcon => _cachedIcon ??= LoadAppIcon();

    public static DialogResult ShowMessage(
        string text,
        string title,
        MessageBoxButtons buttons = MessageBoxButtons.OK,
        MessageBoxIcon icon = MessageBoxIcon.Information)
    {
        // The form is disposed once ShowDialog returns. Closing it from the title bar yields
        // Cancel rather than any button's result.
        using var form = CreateDialogForm(title, text, buttons, icon);
        return form.ShowDialog();
    }

    public static DialogResult ShowMessage(string text, string title, MessageBoxIcon icon)
    {
        return ShowMessage(text, title, MessageBoxButtons.OK, icon);
    }

    public static DialogResult ShowQuestion(string text, string title)
    {
        return ShowMessage(text, title, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
    }

    public static void ApplyWindowIcon(Form? form)
    {
        if (form == null)
        {
            return;
        }

        form.Icon = AppIcon;
        form.ShowIcon = AppIcon != null;
    }

    private static Form CreateDialogForm(string title, string text, MessageBoxButtons buttons, MessageBoxIcon messageBoxIcon)
    {
        var textLines = text.Replace("\r", string.Empty).Split('\n');
        var nonEmptyLines = textLines.Count(line => !string.IsNullOrWhiteSpace(line));
        var longestLine = textLines.Length == 0 ? 0 : textLines.Max(line => line.Length);

        // Tiers are chosen by non-empty line count, total length or widest line. Example: 3
        // non-empty lines, 100 characters and a widest line of 50 stay in the small tier. That
        // gives width 540, text width 540-72-24=444 and a height clamped to 72..112. A measured 60
        // plus 12 is 72, so buttonTop is 22+72+24=118 and the form is 118+32+18=168 high.
        var isComplexMessage = nonEmptyLines >= 7 || text.Length >= 360 || longestLine >= 95;
        var isMediumMessage = !isComplexMessage && (nonEmptyLines >= 4 || text.Length >= 170 || longestLine >= 70);

        var formWidth = isComplexMessage ? 640 : (isMediumMessage ? 600 : 540);
        var iconAreaWidth = 72;
        var outerPadding = 22;
        var textWidth = formWidth - iconAreaWidth - 24;

        var measuredTextSize = TextRenderer.MeasureText(
            text,
            SystemFonts.MessageBoxFont,
            new Size(textWidth, int.MaxValue),
            TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl);

        var minTextHeight = isComplexMessage ? 128 : (isMediumMessage ? 104 : 72);
        var maxTextHeight = isComplexMessage ? 220 : (isMediumMessage ? 160 : 112);
        var textHeight = measuredTextSize.Height + 12;
        var clampedTextHeight = Math.Min(Math.Max(textHeight, minTextHeight), maxTextHeight);

        var buttonTop = outerPadding + clampedTextHeight + 24;
        var formHeight = buttonTop + 32 + 18;

        var form = new Form
        {
            Text = title,
            StartPosition = FormStartPosition.CenterScreen,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = true,
            ClientSize = new Size(formWidth, formHeight),
            Font = SystemFonts.MessageBoxFont
        };
        ApplyWindowIcon(form);

        var iconImage = new PictureBox
        {
            Left = outerPadding,
            Top = 24,
            Width = 32,
            Height = 32,
            SizeMode = PictureBoxSizeMode.CenterImage,
            Image = GetSystemIcon(messageBoxIcon)?.ToBitmap()
        };

        // Text taller than the tier's maximum keeps the clamped height and gets a vertical
        // scrollbar. The box is read-only and borderless on the control color, so it reads as
        // static text while still allowing scrolling.
        var textBox = new TextBox
        {
            Left = iconAreaWidth,
            Top = outerPadding,
            Width = textWidth,
            Height = clampedTextHeight,
            Text = text,
            BorderStyle = BorderStyle.None,
            Multiline = true,
            ReadOnly = true,
            TabStop = false,
            BackColor = SystemColors.Control,
            ScrollBars = textHeight > maxTextHeight ? ScrollBars.Vertical : ScrollBars.None,
            WordWrap = true,
            ShortcutsEnabled = false
        };

        var primaryButton = new Button
        {
            Width = 100,
            Height = 32,
            Top = buttonTop
        };
        var secondaryButton = new Button
        {
            Width = 100,
            Height = 32,
            Top = buttonTop,
            Visible = false
        };

        // Only YesNo gets two buttons; every other buttons value shows a single OK. With OK as
        // both accept and cancel button, Enter and Esc both close with OK, while in YesNo Esc
        // answers No.
        if (buttons == MessageBoxButtons.YesNo)
        {
            primaryButton.Text = "Yes";
            primaryButton.DialogResult = DialogResult.Yes;
            secondaryButton.Text = "No";
            secondaryButton.DialogResult = DialogResult.No;
            secondaryButton.Visible = true;
            form.AcceptButton = primaryButton;
            form.CancelButton = secondaryButton;
        }
        else
        {
            primaryButton.Text = "OK";
            primaryButton.DialogResult = DialogResult.OK;
            form.AcceptButton = primaryButton;
            form.CancelButton = primaryButton;
        }

        // Buttons are 100 wide and right-aligned with an 18-pixel margin; Yes sits 8 pixels left
        // of No.
        if (secondaryButton.Visible)
        {
            primaryButton.Left = formWidth - 226;
            secondaryButton.Left = formWidth - 118;
        }
        else
        {
            primaryButton.Left = formWidth - 118;
        }

        form.Controls.Add(iconImage);
        form.Controls.Add(textBox);
        form.Controls.Add(primaryButton);
        form.Controls.Add(secondaryButton);

        return form;
    }

    private static Icon? LoadAppIcon()
    {
        try
        {
            var executablePath = Application.ExecutablePath;
            if (!string.IsNullOrWhiteSpace(executablePath) && File.Exists(executablePath))
            {
                using var icon = Icon.ExtractAssociatedIcon(executablePath);
                if (icon != null)
                {
                    // The icon is cloned because the extracted one is disposed when the using
                    // block ends, while the copy is kept in the cache.
                    return (Icon)icon.Clone();
                }
            }
        }
        catch
        {
            // Some platforms may not expose extracted icons for apphost files.
        }

        return null;
    }

    private static Icon GetSystemIcon(MessageBoxIcon icon)
    {
        // None and any unlisted value fall back to the information icon. Hand and Stop share
        // Error's value, and Exclamation shares Warning's.
        return icon switch
        {
            MessageBoxIcon.Error => SystemIcons.Error,
            MessageBoxIcon.Warning => SystemIcons.Warning,
            MessageBoxIcon.Question => SystemIcons.Question,
            _ => SystemIcons.Information
        };
    }
}
