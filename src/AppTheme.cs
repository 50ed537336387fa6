/*
 * Provides the shared look of the dialogs: a fixed palette of RGB colors, fonts built once when
 * the type is first used, and factories that create buttons, text boxes and labels at absolute
 * positions, already styled with that palette and those fonts. Dialogs call these factories
 * instead of styling controls themselves. A change made here restyles every control created
 * afterwards.
 */
using System.Drawing;
using System.Windows.Forms;

namespace App.Dialogs;

static class UiTheme
{
    public static readonly Color WindowBack = Color.FromArgb(0xF4, 0xF1, 0xEC);
    public static readonly Color PanelBack  = Color.FromArgb(0xEC, 0xEB, 0xE6);
    public static readonly Color InputBack  = Color.FromArgb(0xED, 0xE8, 0xDF);
    public static readonly Color Accent     = Color.FromArgb(0xD4, 0xA0, 0x17);
    public static readonly Color AccentDark = Color.FromArgb(0xA8, 0x7C, 0x0E);
    public static readonly Color TextDark   = Color.FromArgb(0x1C, 0x28, 0x33);
    public static readonly Color TextMuted  = Color.FromArgb(0x55, 0x55, 0x55);
    public static readonly Color Divider    = Color.FromArgb(0xCF, 0xC9, 0xBC);
    public static readonly Color MutedBack  = Color.FromArgb(0xE0, 0xD9, 0xC9);
    public static readonly Color Primary    = Color.FromArgb(0x2C, 0x3E, 0x50);
    public static readonly Color PaleBlue   = Color.FromArgb(0xEC, 0xEF, 0xF1);

    /// <summary>
    /// Each font is a single instance shared by every control the factories build. Disposing one
    /// would break all controls still using it, and reassigning a field only affects controls
    /// created afterwards.
    /// </summary>
    public static Font BodyFont     = new Font(Strings.L(), 10);
    public static Font ButtonFont   = new Font(Strings.L(), 10, FontStyle.Bold);
    public static Font SubtitleFont = new Font(Strings.L(), 11, FontStyle.Bold);
    public static Font TitleFont    = new Font(Strings.L(), 20, FontStyle.Bold);
    public static Font CaptionFont  = new Font(Strings.L(), 9);
    /// <summary>
    /// Uses a different font family from the other five fonts, taken from Strings.bf().
    /// </summary>
    public static Font IconFont     = new Font(Strings.bf(), 10);

    /// <summary>
    /// Primary buttons get the accent fill with dark text and no border. The others get the Primary
    /// fill with accent text and a 1-pixel accent border. The result is a NoFocusButton, so a click
    /// leaves no focus rectangle behind.
    /// </summary>
    public static Button CreateButton(string text, bool isPrimary,
        int x, int y, int w = 160, int h = 36)
    {
        var btn = new NoFocusButton
        {
            Text      = text,
            Location  = new Point(x, y),
            Size      = new Size(w, h),
            FlatStyle = FlatStyle.Flat,
            Font      = ButtonFont,
            Cursor    = Cursors.Hand,
            BackColor = isPrimary ? Accent  : Primary,
            ForeColor = isPrimary ? TextDark : Accent,
        };
        btn.FlatAppearance.BorderColor        = isPrimary ? AccentDark : Accent;
        btn.FlatAppearance.BorderSize         = isPrimary ? 0 : 1;
        // Hover and pressed fills are darker versions of each style's base color. The secondary
        // style uses fixed RGB values rather than palette entries.
        btn.FlatAppearance.MouseOverBackColor = isPrimary ? AccentDark : Color.FromArgb(61, 81, 102);
        btn.FlatAppearance.MouseDownBackColor = isPrimary
            ? Color.FromArgb(122, 84, 10) : Color.FromArgb(30, 44, 58);
        return btn;
    }

    /// <summary>
    /// A single-line text box sizes its height to its font, so h mostly takes effect when multiline
    /// is true.
    /// </summary>
    public static TextBox CreateTextBox(int x, int y, int w, int h = 28,
        bool password = false, bool multiline = false)
    {
        var tb = new TextBox
        {
            Location    = new Point(x, y), Size = new Size(w, h),
            Font        = BodyFont,
            BackColor   = InputBack, ForeColor = TextDark,
            BorderStyle = BorderStyle.FixedSingle,
        };
        if (password)  tb.PasswordChar = '●';
        if (multiline) { tb.Multiline = true; tb.ScrollBars = ScrollBars.Vertical; }
        return tb;
    }

    /// <summary>
    /// The transparent back color lets the label show its parent's background. Font and color fall
    /// back to BodyFont and TextDark when null.
    /// </summary>
    public static Label CreateLabel(string text, int x, int y, int w, int h,
        Font? font = null, Color? color = null,
        ContentAlignment align = ContentAlignment.TopLeft)
        => new Label
        {
            Text = text, Location = new Point(x, y), Size = new Size(w, h),
            Font = font ?? BodyFont, ForeColor = color ?? TextDark,
            BackColor = Color.Transparent, TextAlign = align,
        };
}
