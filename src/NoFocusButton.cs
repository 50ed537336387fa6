/*
 * A button that never shows focus cues and leaves the form with no active control after each
 * click; click handlers run before focus is cleared.
 */
using System;
using System.Windows.Forms;

namespace App.Dialogs;

class NoFocusButton : Button
{
    protected override bool ShowFocusCues => false;

    protected override void OnClick(EventArgs e)
    {
        base.OnClick(e);
        var form = FindForm();
        if (form != null) form.ActiveControl = null;
    }
}
