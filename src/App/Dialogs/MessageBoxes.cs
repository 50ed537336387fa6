/*
 * Builds every modal message, confirmation and text prompt from one themed form in Ask: a coloured
 * title header, a message label, one or two buttons, and an optional text box with a show/hide
 * button. Show, Confirm and AskText choose only the captions and controls. They then read the
 * DialogResult and typed text that Ask returns.
 */
namespace App.Dialogs;

static class MessageBoxes
{
    public static void Show(string message) => Show(message, Strings.AppTitle);

    public static void Show(string message, string title) => Ask(title, message, Strings.Accept, null);

    public static DialogResult Confirm(string message, string title)
        => Ask(title, message, Strings.Yes, Strings.No).dialogResult == DialogResult.Yes ? DialogResult.Yes : DialogResult.No;

    public static (DialogResult dialogResult, string text) AskText(string title, string message, bool hasEyeButton)
    {
        // Width 290 leaves room for the 62-wide eye button at x 318. Either way the box ends at x
        // 380, like the 360-wide message label that starts at x 20.
        var input = UiTheme.CreateTextBox(20, 112, hasEyeButton ? 290 : 360, 28, password: hasEyeButton);
        Button? eye = null;
        if (hasEyeButton)
        {
            eye = UiTheme.CreateButton(Strings.Show, false, 318, 112, 62, 28);
            eye.Font = UiTheme.CaptionFont;
            eye.Click += (_, _) =>
            {
                // '\0' means no masking. Each click swaps between '●' and no mask, and the caption
                // reads Hide while the text is visible.
                input.PasswordChar = input.PasswordChar == '\0' ? '●' : '\0';
                eye.Text = input.PasswordChar == '\0' ? Strings.Hide : Strings.Show;
            };
        }
        return Ask(title, message, Strings.Accept, Strings.Cancel, input, eye);
    }

    static (DialogResult dialogResult, string text) Ask(string title, string message, string yesText, string? noText,
                                                        TextBox? input = null, Button? eye = null)
    {
        using Form form = new()
        {
            Text            = title,
            ClientSize      = new Size(400, input == null ? 180 : 210),
            StartPosition   = FormStartPosition.CenterScreen,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox     = false,
            MinimizeBox     = false,
            BackColor       = UiTheme.WindowBack
        };
        var header = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = UiTheme.Primary };
        header.Controls.Add(UiTheme.CreateLabel(title, 0, 0, 400, 48, UiTheme.SubtitleFont, UiTheme.Accent, ContentAlignment.MiddleCenter));
        var headerLine = new Panel { Dock = DockStyle.Bottom, Height = 3, BackColor = UiTheme.Accent };
        header.Controls.Add(headerLine);
        // The line is drawn in front of the full-size title label, so its 3 pixels show along the
        // header's bottom edge.
        headerLine.BringToFront();
        form.Controls.Add(header);
        form.Controls.Add(UiTheme.CreateLabel(message, 20, 58, 360, input == null ? 64 : 48, UiTheme.BodyFont, UiTheme.TextDark,
            input == null ? ContentAlignment.MiddleCenter : ContentAlignment.MiddleLeft));

        int y = form.ClientSize.Height - 52;
        // Buttons sit 52 pixels above the bottom, at y 128 (height 180) or y 158 (height 210). A
        // lone button at x 140 is centred (140 + 60 = 200). A pair spans 70–190 and 210–330.
        var yes = UiTheme.CreateButton(yesText, true, noText == null ? 140 : 70, y, 120, 36);
        yes.DialogResult = noText == null ? DialogResult.OK : DialogResult.Yes;
        form.Controls.Add(yes);
        // With a single button, Enter and Escape both press it. A second button added below takes
        // over Escape.
        form.AcceptButton = form.CancelButton = yes;
        if (noText != null)
        {
            var no = UiTheme.CreateButton(noText, false, 210, y, 120, 36);
            no.DialogResult = input == null ? DialogResult.No : DialogResult.Cancel;
            form.Controls.Add(no);
            form.CancelButton = no;
        }
        if (input != null)
        {
            form.Controls.Add(input);
            form.Shown += (_, _) => input.Focus();
        }
        if (eye != null) form.Controls.Add(eye);

        DialogResult result = form.ShowDialog();
        // The text comes back whatever the result, and is empty when there is no text box, so
        // callers must check the result first.
        return (result, input?.Text ?? string.Empty);
    }
}
