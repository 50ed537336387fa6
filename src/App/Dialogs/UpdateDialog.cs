/*
 * Builds and shows a fixed-size modal dialog over an owner form. It has a colored header, a
 * message label, three links that open targets through the shell, and a button that closes it. The
 * message text depends on the license: a parsed date is appended only under certain conditions.
 * Escape closes the dialog through a text-less cancel button. The form is disposed once ShowDialog
 * returns, or if building the controls throws.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace App.Dialogs
{
    internal static class UpdateDialog
    {
        public static void Show(Form owner, License license)
        {
            Form form = new Form
            {
                Text = Strings.Ci(),
                ClientSize = new Size(380, 290),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                BackColor = UiTheme.WindowBack
            };
            try
            {
                string text = Strings.Ch();
                // The date suffix applies only when three things hold: the license is not of
                // edition Strings.c(), its MaxDevices is not below 999999, and its CustomerName
                // parses as a date. A null license yields MaxDevices 999999 and a null
                // CustomerName, so the default text stays. A license with MaxDevices 5 also keeps
                // the default, because 5 < 999999.
                if (!(license?.Edition == Strings.c() || (license?.MaxDevices ?? 999999) < 999999) && license?.CustomerName != null && DateTime.TryParse(license.CustomerName, out DateTime result))
                {
                    // The format string is assembled at run time, so Strings.bW() serves as the
                    // format specifier for the parsed date, which follows Strings.CI().
                    text = string.Format("{0}{1:" + Strings.bW() + "}", Strings.CI(), result);
                }
                Panel header = new Panel
                {
                    Dock = DockStyle.Top,
                    Height = 48,
                    BackColor = UiTheme.Primary
                };
                header.Controls.Add(UiTheme.CreateLabel(Strings.b(), 0, 0, 380, 48, UiTheme.SubtitleFont, UiTheme.Accent, ContentAlignment.MiddleCenter));
                form.Controls.Add(header);
                Panel headerLine = new Panel
                {
                    Dock = DockStyle.Top,
                    Height = 3,
                    BackColor = UiTheme.Accent
                };
                form.Controls.Add(headerLine);
                // The label is placed by absolute coordinates at y 62, just below the 48 + 3 = 51
                // pixels taken by the two top-docked panels.
                Label label = UiTheme.CreateLabel(Strings.CJ() + text, 20, 62, 340, 90, UiTheme.BodyFont, UiTheme.TextDark, ContentAlignment.MiddleCenter);
                form.Controls.Add(label);
                LinkLabel websiteLink = new LinkLabel
                {
                    Text = Strings.Cj(),
                    Location = new Point(20, 160),
                    Size = new Size(340, 20),
                    Font = UiTheme.BodyFont,
                    TextAlign = ContentAlignment.MiddleCenter,
                    BackColor = Color.Transparent,
                    LinkColor = UiTheme.Accent
                };
                // Each link starts its target with UseShellExecute set, so the shell chooses how
                // to open the string from Strings.
                websiteLink.LinkClicked += delegate
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = Strings.cS(),
                        UseShellExecute = true
                    });
                };
                form.Controls.Add(websiteLink);
                LinkLabel buyLink = new LinkLabel
                {
                    Text = Strings.CK(),
                    Location = new Point(20, 185),
                    Size = new Size(340, 20),
                    Font = UiTheme.BodyFont,
                    TextAlign = ContentAlignment.MiddleCenter,
                    BackColor = Color.Transparent,
                    LinkColor = UiTheme.Accent
                };
                buyLink.LinkClicked += delegate
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = Strings.cs(),
                        UseShellExecute = true
                    });
                };
                form.Controls.Add(buyLink);
                LinkLabel supportLink = new LinkLabel
                {
                    Text = Strings.Ck(),
                    Location = new Point(20, 210),
                    Size = new Size(340, 20),
                    Font = UiTheme.BodyFont,
                    TextAlign = ContentAlignment.MiddleCenter,
                    BackColor = Color.Transparent,
                    LinkColor = UiTheme.Accent
                };
                supportLink.LinkClicked += delegate
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = Strings.cT(),
                        UseShellExecute = true
                    });
                };
                form.Controls.Add(supportLink);
                // The x of 0 is provisional and is replaced when the form is shown.
                Button button = UiTheme.CreateButton(Strings.i(), isPrimary: true, 0, 245, 110, 34);
                button.Click += delegate
                {
                    form.Close();
                };
                form.Controls.Add(button);
                // Enter clicks this button, which closes the form.
                form.AcceptButton = button;
                form.Shown += delegate
                {
                    // Centers the button once the client size is final, giving an x of (380 - 110)
                    // / 2 = 135 at the requested size.
                    button.Location = new Point((form.ClientSize.Width - button.Width) / 2, 245);
                };
                // Because this button carries DialogResult.Cancel and is the form's CancelButton,
                // Escape clicks it, and that closes the modal form.
                Button cancelButton = new Button
                {
                    DialogResult = DialogResult.Cancel
                };
                form.Controls.Add(cancelButton);
                form.CancelButton = cancelButton;
                // Blocks until the dialog closes and keeps it above the owner.
                form.ShowDialog(owner);
            }
            finally
            {
                // A form shown with ShowDialog is not disposed when it closes, so it is released
                // here.
                form.Dispose();
            }
        }
    }
}
