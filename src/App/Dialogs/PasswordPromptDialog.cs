/*
 * A fixed-size dialog collects a masked key, and its OK handler passes the trimmed text to
 * LicenseService.ActivateOnline. If activation fails, the returned message appears in red beneath
 * the box and the dialog stays open for another try. Cancel or Escape closes it with Cancel.
 */
namespace App.Dialogs;

// Takes a licence key and activates it online; closes with OK only when the activation succeeds.
class PasswordPromptDialog : Form
{
    readonly TextBox keyBox = UiTheme.CreateTextBox(20, 84, 360, 28, password: true);
    readonly Label messageLabel = UiTheme.CreateLabel(string.Empty, 20, 116, 360, 36, UiTheme.CaptionFont,
        Color.FromArgb(180, 40, 40), ContentAlignment.MiddleCenter);

    public PasswordPromptDialog(string title)
    {
        Text            = title;
        ClientSize      = new Size(400, 210);
        StartPosition   = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox     = false;
        MinimizeBox     = false;
        BackColor       = UiTheme.WindowBack;

        var header = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = UiTheme.Primary };
        header.Controls.Add(UiTheme.CreateLabel(title, 0, 0, 400, 48, UiTheme.SubtitleFont, UiTheme.Accent, ContentAlignment.MiddleCenter));
        var headerLine = new Panel { Dock = DockStyle.Bottom, Height = 3, BackColor = UiTheme.Accent };
        header.Controls.Add(headerLine);
        // Brings the accent strip above the full-height title label, which would otherwise paint
        // over it.
        headerLine.BringToFront();
        Controls.Add(header);
        Controls.Add(UiTheme.CreateLabel(Strings.LicenseKeyLabel, 20, 62, 360, 18, UiTheme.CaptionFont, UiTheme.Primary));

        var okButton     = UiTheme.CreateButton(Strings.Accept, true, 70, 160, 120, 36);
        var cancelButton = UiTheme.CreateButton(Strings.Cancel, false, 210, 160, 120, 36);
        // Only Cancel closes by itself; OK has no DialogResult, so the form stays open until
        // OnOkClick sets one.
        cancelButton.DialogResult = DialogResult.Cancel;
        okButton.Click += OnOkClick;
        Controls.AddRange(new Control[] { keyBox, messageLabel, okButton, cancelButton });
        AcceptButton = okButton;
        CancelButton = cancelButton;
    }

    public string GetValue() => keyBox.Text.Trim();

    void OnOkClick(object? sender, EventArgs e)
    {
        var (success, message) = LicenseService.ActivateOnline(GetValue());
        // Leaving DialogResult unset keeps the dialog open, and each failed attempt replaces the
        // previous message.
        if (!success) { messageLabel.Text = message; return; }
        // Setting DialogResult on a modal form closes it.
        DialogResult = DialogResult.OK;
    }
}
