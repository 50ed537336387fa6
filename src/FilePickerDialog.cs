/*
 * Shows a modal dialog for choosing the profile file path. A local result starts as the given
 * path, and the select, new-file and move buttons overwrite it while keeping the path label in
 * sync. The confirm button or Esc closes the dialog, and the latest result is returned however the
 * dialog closed. Only the move button changes files on disk.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace App.Dialogs;

static class FilePickerDialog
{
    public static string? ShowFilePicker(string currentPath)
    {
        // The button lambdas capture this variable, and it is returned after ShowDialog, so an
        // unchanged path comes back exactly as given.
        var result   = currentPath;
        var lblPath  = UiTheme.CreateLabel(string.IsNullOrEmpty(currentPath) ? Strings.bh() : currentPath, 20, 84, 440, 36,
                           UiTheme.CaptionFont, UiTheme.TextMuted);
        lblPath.AutoEllipsis = true;

        using var dlg = new Form
        {
            Text          = Strings.bG(),
            Size          = new Size(480, 340), StartPosition = FormStartPosition.CenterScreen,
            FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
            BackColor     = UiTheme.WindowBack,
        };
        var header = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = UiTheme.Primary };
        header.Controls.Add(UiTheme.CreateLabel(Strings.bg(), 0, 0, 480, 48, UiTheme.SubtitleFont,
            UiTheme.Accent, ContentAlignment.MiddleCenter));
        dlg.Controls.Add(header);
        var goldLine = new Panel { Dock = DockStyle.Bottom, Height = 3, BackColor = UiTheme.Accent };
        header.Controls.Add(goldLine);
        // Puts the accent strip in front of the full-height title label in the header so the label
        // does not hide it.
        goldLine.BringToFront();

        dlg.Controls.Add(UiTheme.CreateLabel(Strings.bH(), 20, 64, 120, 20,
            UiTheme.ButtonFont, UiTheme.Primary));
        dlg.Controls.Add(lblPath);

        var btnSelect = UiTheme.CreateButton(Strings.bI(), false, 20,   130, 210, 36);
        var btnNew    = UiTheme.CreateButton(Strings.bi(), false, 244,  130, 210, 36);
        var btnMove   = UiTheme.CreateButton(Strings.bJ(), false, 20,   174, 210, 36);
        var btnOpen   = UiTheme.CreateButton(Strings.bj(), false, 244,  174, 210, 36);
        var btnConfirm= UiTheme.CreateButton(Strings.bK(), false, 160,  255, 150, 38);

        btnSelect.Click += (s, e) => {
            using var ofd = new OpenFileDialog { Filter = Strings.CP() };
            if (ofd.ShowDialog() == DialogResult.OK) { result = ofd.FileName; lblPath.Text = result; }
        };
        btnNew.Click += (s, e) => {
            // Only picks a name and creates no file; LoadProfile treats a path that does not exist
            // yet as an empty profile.
            using var sfd = new SaveFileDialog { Filter = Strings.CP(), DefaultExt = Strings.Cp() };
            if (sfd.ShowDialog() == DialogResult.OK) { result = sfd.FileName; lblPath.Text = result; }
        };
        btnMove.Click += (s, e) => {
            // Moves only an existing file, overwriting the target. If the move fails, a message is
            // shown and result keeps the old path.
            if (string.IsNullOrEmpty(result) || !File.Exists(result)) return;
            using var sfd = new SaveFileDialog { Filter = Strings.CP(), DefaultExt = Strings.Cp() };
            if (sfd.ShowDialog() == DialogResult.OK)
                try { File.Move(result, sfd.FileName, true); result = sfd.FileName; lblPath.Text = result; }
                catch (Exception ex) { MessageBox.Show(Strings.CQ() + ex.Message); }
        };
        btnOpen.Click += (s, e) => {
            // Starts an external process with the quoted path as its argument. Nothing happens
            // when the file does not exist.
            if (!string.IsNullOrEmpty(result) && File.Exists(result))
                Process.Start(Strings.Co(), Strings.Cq() + result + Strings.W());
        };
        btnConfirm.Click += (s, e) => dlg.Close();

        dlg.Controls.AddRange(new Control[] { btnSelect, btnNew, btnMove, btnOpen, btnConfirm });
        // Esc triggers the confirm button, which only closes the dialog. No DialogResult is
        // checked, so every way of closing returns result.
        dlg.CancelButton = btnConfirm;
        dlg.ShowDialog();
        return result;
    }
}
