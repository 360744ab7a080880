/*
 * Start-up licence gate with a WinForms prompt. EnsureAccessAsync first evaluates with forceOnline
 * false, and while access is denied it shows the prompt, runs the chosen action and loops with the
 * resulting evaluation; Pricing and a failed update launch keep the current evaluation and show
 * the prompt again. ShowPrompt builds a fixed-size dialog with the evaluation's texts, a key box
 * filled with the stored key, and one button per action.
 */
using System.Drawing;
using System.Windows.Forms;

namespace BelsaLia.Licensing;

/// <summary>
/// The licence check an app runs at start. Access granted returns true; otherwise a blocking prompt
/// offers the <see cref="LicensePromptAction"/> choices until access is granted or the user leaves.
/// False means the app should exit (also when the updater was started from the prompt).
/// </summary>
public static class LicenseGate
{
    public static async Task<bool> EnsureAccessAsync(LicenseBootstrapOptions options)
    {
        var manager = new LicenseManager(options);
        var evaluation = await manager.EvaluateAsync(forceOnline: false);
        while (!evaluation.IsGranted)
        {
            // The stored key is read again on every round, so the box shows whatever key the
            // manager holds after an earlier attempt.
            manager.TryGetStoredSubscriptionKey(out var storedKey);
            var (action, key) = ShowPrompt(options, evaluation, storedKey);
            switch (action)
            {
                case LicensePromptAction.Activate:
                    // The typed key is passed as it stands, even when empty; the manager's answer
                    // becomes the evaluation shown next.
                    evaluation = await manager.ActivateWithKeyAsync(key);
                    break;
                case LicensePromptAction.Retry:
                    // Retry forces an online evaluation instead of the first call's forceOnline
                    // false.
                    evaluation = await manager.EvaluateAsync(forceOnline: true);
                    break;
                case LicensePromptAction.OpenPricing:
                    manager.OpenPricingPage();
                    break;
                case LicensePromptAction.UpdateNow:
                    // A started update ends the gate with false so the app exits; when the launch
                    // fails the prompt is shown again.
                    if (await manager.TryLaunchAvailableUpdateAsync())
                    {
                        return false;
                    }

                    break;
                // Exit, a window closed without a button, and any other action end the gate with
                // false.
                default:
                    return false;
            }
        }

        return true;
    }

    private static (LicensePromptAction Action, string Key) ShowPrompt(LicenseBootstrapOptions options, LicenseEvaluation evaluation, string storedKey)
    {
        // Starts as Exit so a close without any button press counts as leaving.
        var chosen = LicensePromptAction.Exit;
        using var form = new Form
        {
            Text = options.ProductDisplayName,
            StartPosition = FormStartPosition.CenterScreen,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = true,
            ClientSize = new Size(560, 250),
            Font = SystemFonts.MessageBoxFont
        };
        var title = new Label { Left = 16, Top = 14, Width = 528, Height = 24, Text = evaluation.Title, Font = new Font(form.Font, FontStyle.Bold) };
        var message = new Label { Left = 16, Top = 42, Width = 528, Height = 52, Text = evaluation.Message };
        var remaining = new Label { Left = 16, Top = 96, Width = 528, Height = 22, Text = evaluation.RemainingText };
        var keyLabel = new Label { Left = 16, Top = 126, Width = 528, Height = 20, Text = "Subscription key:" };
        var keyBox = new TextBox { Name = "SubscriptionKeyBox", Left = 16, Top = 148, Width = 528, Text = storedKey ?? string.Empty };
        form.Controls.AddRange(new Control[] { title, message, remaining, keyLabel, keyBox });

        var buttons = new (string Text, LicensePromptAction Action)[]
        {
            ("Activate", LicensePromptAction.Activate),
            ("Retry", LicensePromptAction.Retry),
            ("Pricing", LicensePromptAction.OpenPricing),
            ("Update now", LicensePromptAction.UpdateNow),
            ("Exit", LicensePromptAction.Exit)
        };
        for (var i = 0; i < buttons.Length; i++)
        {
            var (text, action) = buttons[i];
            // Buttons are 108 px apart from x 16, so the fifth starts at 448 and ends at 548,
            // inside the 560-wide client area.
            var button = new Button { Text = text, Left = 16 + i * 108, Top = 200, Width = 100, Height = 32 };
            // Each handler captures its own action from the loop's deconstructed variables,
            // records it and closes the modal dialog with OK.
            button.Click += (_, _) =>
            {
                chosen = action;
                form.DialogResult = DialogResult.OK;
            };
            form.Controls.Add(button);
            if (action == LicensePromptAction.Activate)
            {
                // Pressing Enter, for example in the key box, triggers Activate.
                form.AcceptButton = button;
            }
        }

        // Any close other than a button press is treated as Exit; the key text is returned either
        // way.
        return form.ShowDialog() == DialogResult.OK ? (chosen, keyBox.Text) : (LicensePromptAction.Exit, keyBox.Text);
    }
}
