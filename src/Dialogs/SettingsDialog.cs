/*
 * Builds and shows a modal dialog for editing the backup settings that RegistrySettings stores.
 * The controls are loaded from the stored values, and nothing is written back until Save is
 * clicked. The one exception is the verify button, which runs a real backup of filePath through
 * RegistrySettings.CreateBackup. The checkbox drives a shared refreshStates action that enables or
 * disables the other backup controls. When editable is false, Save is disabled and an overlay
 * covers the settings area, while Cancel stays uncovered below it.
 */
using System.Diagnostics;

namespace App.Dialogs;

static class SettingsDialog
{
    public static void ShowSettingsDialog(string filePath, bool editable = true, Form? owner = null)
    {
        using Form dialogForm = new()
        {
            Text            = Strings.Bj(),
            Size            = new System.Drawing.Size(500, 460),
            StartPosition   = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox     = false,
            MinimizeBox     = false,
            BackColor       = UiTheme.WindowBack
        };

        Panel header = new()
        {
            Dock      = DockStyle.Top,
            Height    = 48,
            BackColor = UiTheme.Primary
        };
        header.Controls.Add(UiTheme.CreateLabel(Strings.BK(), 0, 0, 500, 48, UiTheme.SubtitleFont, UiTheme.Accent, ContentAlignment.MiddleCenter));
        dialogForm.Controls.Add(header);

        // Accent bottom border on header
        Panel headerBorder = new()
        {
            Dock      = DockStyle.Bottom,
            Height    = 3,
            BackColor = UiTheme.Accent
        };
        header.Controls.Add(headerBorder);
        // The border and the header label share the header's bottom strip, and bringing the border
        // to the front keeps it drawn above the full-height label.
        headerBorder.BringToFront();

        CheckBox autoBackupCheckBox = new()
        {
            Text      = Strings.Bk(),
            Location  = new System.Drawing.Point(20, 62),
            Size      = new System.Drawing.Size(300, 26),
            Font      = UiTheme.ButtonFont,
            ForeColor = UiTheme.TextDark,
            BackColor = System.Drawing.Color.Transparent,
            Checked   = RegistrySettings.GetBackupEnabled()
        };
        dialogForm.Controls.Add(autoBackupCheckBox);

        // ── Frequency ────────────────────────────────────────
        dialogForm.Controls.Add(UiTheme.CreateLabel(Strings.BL(), 20, 102, 180, 22, UiTheme.ButtonFont, UiTheme.Primary, ContentAlignment.TopLeft));
        ComboBox frequencyComboBox = new()
        {
            Location      = new System.Drawing.Point(210, 100),
            Size          = new System.Drawing.Size(130, 28),
            Font          = UiTheme.BodyFont,
            BackColor     = UiTheme.InputBack,
            ForeColor     = UiTheme.TextDark,
            DropDownStyle = ComboBoxStyle.DropDownList,
            FlatStyle     = FlatStyle.Flat
        };
        frequencyComboBox.Items.AddRange([Strings.BD(), Strings.Bg(), Strings.BH()]);
        // A stored frequency that is not in the list leaves SelectedIndex at -1, so the first
        // entry is chosen instead.
        frequencyComboBox.SelectedItem = RegistrySettings.GetBackupFrequency();
        if (frequencyComboBox.SelectedIndex < 0) frequencyComboBox.SelectedIndex = 0;
        dialogForm.Controls.Add(frequencyComboBox);

        // ── Retention ────────────────────────────────────────
        dialogForm.Controls.Add(UiTheme.CreateLabel(Strings.Bl(), 20, 146, 180, 22, UiTheme.ButtonFont, UiTheme.Primary, ContentAlignment.TopLeft));
        NumericUpDown retentionUpDown = new()
        {
            Location    = new System.Drawing.Point(210, 144),
            Size        = new System.Drawing.Size(80, 28),
            Font        = UiTheme.BodyFont,
            BackColor   = UiTheme.InputBack,
            ForeColor   = UiTheme.TextDark,
            Minimum     = 1,
            Maximum     = 20,
            Value       = Math.Max(1, Math.Min(20, RegistrySettings.GetRetentionCount())),
            BorderStyle = BorderStyle.FixedSingle
        };
        dialogForm.Controls.Add(retentionUpDown);
        dialogForm.Controls.Add(UiTheme.CreateLabel(Strings.BM(), 300, 146, 60, 22, UiTheme.BodyFont, UiTheme.TextMuted, ContentAlignment.TopLeft));

        // ── Folder selector ──────────────────────────────────
        dialogForm.Controls.Add(UiTheme.CreateLabel(Strings.Bm(), 20, 190, 180, 22, UiTheme.ButtonFont, UiTheme.Primary, ContentAlignment.TopLeft));
        TextBox  pathTextBox  = UiTheme.CreateTextBox(20, 214, 380, 28, false, false);
        pathTextBox.Text      = RegistrySettings.GetBackupPath();
        // Read-only, so the folder changes only through the Browse dialog; Save still trims the
        // text.
        pathTextBox.ReadOnly  = true; // user uses Browse button to pick folder
        pathTextBox.BackColor = UiTheme.InputBack;

        Button browseButton = UiTheme.CreateButton(Strings.BN(), false, 408, 213, 72, 28);
        browseButton.Click += (_, _) =>
        {
            using FolderBrowserDialog folderDialog = new()
            {
                Description = Strings.Cm(),
                SelectedPath = pathTextBox.Text
            };
            if (folderDialog.ShowDialog() == DialogResult.OK)
                pathTextBox.Text = folderDialog.SelectedPath;
        };
        dialogForm.Controls.Add(pathTextBox);
        dialogForm.Controls.Add(browseButton);

        // ── Last backup row ─────────────────────────────────────────

        {
            string   lastText;
            DateTime last;
            // An empty or unparseable stored time shows Strings.Bn(), and a parseable one is
            // reformatted with Strings.G().
            lastText = string.IsNullOrEmpty(RegistrySettings.GetLastBackupTime()) ? Strings.Bn()
                 : DateTime.TryParse(RegistrySettings.GetLastBackupTime(), out last) ? last.ToString(Strings.G())
                 : Strings.Bn();
            dialogForm.Controls.Add(UiTheme.CreateLabel(Strings.BO() + lastText,
                20, 254, 440, 20, UiTheme.CaptionFont, UiTheme.TextMuted, ContentAlignment.TopLeft));
        }

        // ── Divider ──────────────────────────────────────────────────
        dialogForm.Controls.Add(new Panel
        {
            Location  = new System.Drawing.Point(0, 282),
            Size      = new System.Drawing.Size(500, 1),
            BackColor = UiTheme.InputBack
        });

        // ── Action row ───────────────────────────────────────────────
        Label statusLabel = UiTheme.CreateLabel(Strings.T(), 20, 340, 450, 20, UiTheme.CaptionFont, UiTheme.TextMuted, ContentAlignment.MiddleLeft);

        Button verifyButton = UiTheme.CreateButton(Strings.Bo(), false, 20, 296, 155, 36);
        verifyButton.Click += (_, _) =>
        {
            string folder = pathTextBox.Text.Trim();
            // The check runs on the unsaved text, so a newly chosen folder can be tested before
            // Save.
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                statusLabel.ForeColor = System.Drawing.Color.FromArgb(180, 40, 40);
                statusLabel.Text      = Strings.CN();
                return;
            }

            // Temporarily override settings so CreateBackup() uses the chosen folder
            string previousPath = RegistrySettings.GetBackupPath();
            // CreateBackup reads its folder only from the registry, so the chosen folder is
            // written, used and then replaced by the earlier value. The call also records a new
            // last-backup time and prunes old files in that folder, and both effects remain after
            // the restore.
            RegistrySettings.SetBackupPath(folder);
            string? result = RegistrySettings.CreateBackup(filePath);
            RegistrySettings.SetBackupPath(previousPath);

            if (result is not null)
            {
                statusLabel.ForeColor = System.Drawing.Color.FromArgb(26, 122, 46);
                statusLabel.Text      = Strings.Cn() + Path.GetFileName(result);
            }
            else
            {
                statusLabel.ForeColor = System.Drawing.Color.FromArgb(180, 40, 40);
                statusLabel.Text      = Strings.CO();
            }
        };
        dialogForm.Controls.Add(verifyButton);
        dialogForm.Controls.Add(statusLabel);

        Button openFolderButton = UiTheme.CreateButton(Strings.BP(), false, 184, 296, 140, 36);
        openFolderButton.Click += (_, _) =>
        {
            string folder = pathTextBox.Text.Trim();
            // Nothing happens for an empty or missing folder. Otherwise the program named by
            // Strings.Co() is started with the folder as its argument.
            if (Directory.Exists(folder))
                Process.Start(Strings.Co(), folder);
        };
        dialogForm.Controls.Add(openFolderButton);

        System.Action refreshStates = () =>
        {
            bool enabled = autoBackupCheckBox.Checked;
            // The chained assignment gives all six controls the checkbox state, and Save, Cancel
            // and the checkbox itself are not touched here.
            frequencyComboBox.Enabled = retentionUpDown.Enabled = pathTextBox.Enabled = browseButton.Enabled = openFolderButton.Enabled = verifyButton.Enabled = enabled;
        };
        autoBackupCheckBox.CheckedChanged += (_, _) => refreshStates();
        // Called once so that the initial enabled states match the stored flag before the user
        // touches the checkbox.
        refreshStates();

        // ── Save / Cancel ────────────────────────────────────────────
        Button saveButton   = UiTheme.CreateButton(Strings.Bp(), true, 200, 370, 120, 36);
        Button cancelButton = UiTheme.CreateButton(Strings.k(), false, 332, 370, 120, 36);

        saveButton.Click += (_, _) =>
        {
            // Writes all four settings and closes, leaving the last-backup time untouched. A
            // missing selection falls back to Strings.BD().
            RegistrySettings.SetBackupEnabled(autoBackupCheckBox.Checked);
            RegistrySettings.SetBackupFrequency(frequencyComboBox.SelectedItem?.ToString() ?? Strings.BD());
            RegistrySettings.SetRetentionCount((int)retentionUpDown.Value);
            RegistrySettings.SetBackupPath(pathTextBox.Text.Trim());
            dialogForm.Close();
        };
        cancelButton.Click += (_, _) => dialogForm.Close();

        dialogForm.Controls.AddRange([saveButton, cancelButton]);
        // These properties let Enter trigger Save and Escape trigger Cancel.
        dialogForm.AcceptButton = saveButton;
        dialogForm.CancelButton = cancelButton;

        if (!editable)
        {
            saveButton.Enabled = false;
            // The overlay spans from below the 48-pixel header down to y 360. It covers every
            // settings row and the status label but not the Save and Cancel row at 370.
            Panel overlay = new()
            {
                Location  = new System.Drawing.Point(0, 48),
                Size      = new System.Drawing.Size(500, 312),
                BackColor = System.Drawing.Color.FromArgb(235, 231, 224)
            };
            Label overlayLabel = new()
            {
                Text      = Strings.BQ(),
                Dock      = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Font      = UiTheme.ButtonFont,
                ForeColor = UiTheme.Primary,
                BackColor = System.Drawing.Color.Transparent
            };
            overlay.Controls.Add(overlayLabel);
            dialogForm.Controls.Add(overlay);
            // Controls added later sit lower in the z-order, so BringToFront is what places the
            // overlay above the settings controls.
            overlay.BringToFront();
        }

        // Blocks until the dialog closes, after which the using declaration disposes the form and
        // its controls.
        dialogForm.ShowDialog(owner);
    }
}
