/*
 * Runs a modal password-vault window over a list of BackupRecord entries that are grouped into
 * categories, with field editing, image attachments, search, category tabs and undo.
 * VaultLauncher.Show builds every control, stores them and the working data in one VaultState,
 * wires that object's handlers and then blocks in ShowDialog until the window closes. Every
 * handler shares that VaultState. Field edits stay in the text boxes, and new or removed images
 * stay in PendingAttachments, until CommitChanges writes them into Entries and calls SaveVault;
 * category deletions are only marked until that same commit. Unlocking, relocating the file,
 * changing the password or ten idle minutes close the window with Reopen set, and Show returns
 * that flag together with the path and the read-only state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace App.Dialogs
{
    /// <summary>
    /// Static entry point; the nested classes below carry the per-window state and the small
    /// per-control handler objects that the lambdas-free event wiring needs.
    /// </summary>
    internal static class VaultLauncher
    {
        // placeholder: supply the real fallback salt
        private static readonly byte[] LegacySalt = { 0, 0, 0, 0, 0, 0, 0, 0 };

        /// <summary>
        /// Blocks until the vault window closes, then returns Reopen (set only by unlock, relocate,
        /// password change or idle timeout; a plain user close leaves it false), the file path,
        /// which OnRelocate may have changed, and the final read-only flag. The entries list and a
        /// non-null categories list are stored by reference and edited in place until an undo, redo
        /// or read-only reload swaps in new lists.
        /// </summary>
        public static (bool Reopen, string FilePath, bool ReadOnly) Show(List<BackupRecord> entries, byte[] vaultKey,
                                                                        string filePath, string key,
                                                                        bool readOnly = false, List<string>? categories = null)
        {
            // Categories passed in keep their order; a new list is used when the caller passes
            // null.
            var st = new VaultState { FilePath = filePath, Entries = entries, ReadOnly = readOnly, VaultKey = vaultKey, Key = key, Reopen = false, Categories = categories ?? new List<string>() };
            // Every group that an entry already uses is appended if missing, so no entry can sit
            // in a category that has no tab. Duplicates are skipped by both Distinct and the
            // Contains check.
            foreach (var g in st.Entries.Select(en => en.GetGroup()).Distinct())
                if (!st.Categories.Contains(g)) st.Categories.Add(g);
            // Guarantees at least one category, so Categories[0] on the next line and
            // CurrentCategory are always valid, even with an empty vault.
            if (st.Categories.Count == 0) st.Categories.Add(Strings.Grupo001);
            st.CurrentCategory = st.Categories[0];

            st.UndoStack = new Stack<string>(); st.RedoStack = new Stack<string>();
            // The idle check runs every 10 seconds, so the 600-second timeout in OnIdleCheck fires
            // up to about 10 seconds late.
            st.IdleTimer = new System.Windows.Forms.Timer { Interval = 10000 };
            st.Window = new Form { Text = Strings.AppTitle, Size = new Size(800, 920),
                StartPosition = FormStartPosition.CenterScreen, FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, BackColor = UiTheme.WindowBack, KeyPreview = true, Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath) };
            // A zero-size panel placed outside the visible area; OnShown makes it the active
            // control so that no entry field has the caret when the window opens.
            st.FocusPanel = new Panel { Size = new Size(0, 0), TabStop = true, Location = new Point(-10, -10) };
            st.Window.Controls.Add(st.FocusPanel);
            st.Window.AutoScaleMode = AutoScaleMode.None;
            // The license may be null. Every later use goes through ?. and treats a missing
            // MaxDevices as 999999, which IsCategoryBeyondLimit and OnAddCategory read as no
            // category limit.
            st.License = LicenseService.LoadLicense(st.Key);
            // SuppressFieldEvents must start false, or OnFieldsChanged would ignore typing until
            // the first SelectEntry or ClearFields.
            st.Dirty = false; st.SuppressFieldEvents = false; st.CategoryLocked = false;
            st.MarkedForDeletion = new HashSet<string>(); st.DeleteUndoStack = new Stack<string>(); st.DeleteRedoStack = new Stack<string>();
            st.PendingAttachments = null;
            st.SavedValues = new Dictionary<string, string>();
            st.SaveBackColor = UiTheme.Primary; st.SaveForeColor = UiTheme.Accent;
            st.SaveBlinkTimer = new System.Windows.Forms.Timer { Interval = 400 };
            st.SaveBlink = false;
            st.SearchBlinkTimer = new System.Windows.Forms.Timer { Interval = 400 };
            st.BlinkState = false;
            st.SearchBackColor = UiTheme.Primary; st.SearchForeColor = UiTheme.Accent;

            // Barra superior
            var titleBar = new Panel { Dock = DockStyle.Top, Height = 80, BackColor = UiTheme.Primary };
            titleBar.AutoScroll = false;
            titleBar.Controls.Add(UiTheme.CreateLabel(Strings.AppTitle, 25, 10, 180, 34, UiTheme.TitleFont, UiTheme.Accent, ContentAlignment.TopLeft));
            titleBar.Controls.Add(UiTheme.CreateLabel(Strings.Subtitle, 25, 48, 200, 18, UiTheme.CaptionFont, Color.FromArgb(148, 180, 200), ContentAlignment.TopLeft));
            titleBar.Controls.Add(UiTheme.CreateLabel(Strings.Version, 725, 6, 50, 18, UiTheme.CaptionFont, UiTheme.Accent, ContentAlignment.MiddleRight));

            var logo = new CircleIcon { Location = new Point(178, 17) };
            logo.Click += st.OnShowLicense;
            titleBar.Controls.Add(logo);
            logo.BringToFront();

            st.ClientWidth = st.Window.ClientSize.Width;

            st.RelocateButton       = UiTheme.CreateButton(Strings.RelocateVault,  false, 606, 20, 110, 34);
            st.ChangePasswordButton = UiTheme.CreateButton(Strings.ChangePassword, false, 470, 20, 130, 34);
            var backupButton        = UiTheme.CreateButton(Strings.Backup,         false, 356, 20, 108, 34);
            var unlockButton        = UiTheme.CreateButton(Strings.Unlock,         false, 242, 20, 108, 34);
            unlockButton.Click += st.OnUnlock;
            titleBar.Controls.Add(unlockButton);
            st.ChangePasswordButton.Click += st.OnChangePassword;
            titleBar.Controls.Add(st.ChangePasswordButton);
            backupButton.Click += st.OnBackup;
            titleBar.Controls.Add(backupButton);
            st.RelocateButton.Click += st.OnRelocate;
            titleBar.Controls.Add(st.RelocateButton);
            st.Window.Controls.Add(titleBar);
            titleBar.Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = 3, BackColor = UiTheme.Accent });

            // A license counts as limited when its edition equals Strings.FreeEdition or its
            // MaxDevices is below 999999; with no license, both tests are false, so the default
            // FreePlan text stays.
            bool limited = st.License?.Edition == Strings.FreeEdition || (st.License?.MaxDevices ?? 999999) < 999999;
            st.StatusText = Strings.FreePlan;
            if (limited)
                st.StatusText = st.License!.LicenseKey == Strings.DemoLicenseKey ? Strings.FreeOneDay : Strings.FreeDaysSimple;
            else if (st.License?.CustomerName != null)
                st.StatusText = (st.License.IsTrial ? Strings.PaidDays : Strings.FreeDaysComma) + Strings.ExpirySeparator + DateTime.Parse(st.License.CustomerName).ToString(Strings.DateFormat);

            // Panel info
            var infoPanel = new Panel { Location = new Point(0, 80), Size = new Size(st.ClientWidth, 55), BackColor = UiTheme.MutedBack };
            infoPanel.Controls.Add(UiTheme.CreateLabel(Strings.VaultActive, 15, 15, 70, 22, UiTheme.ButtonFont, UiTheme.Primary, ContentAlignment.TopLeft));
            st.SearchBox            = UiTheme.CreateTextBox(90, 13, 220, 28, false, false);
            st.SearchClearButton    = UiTheme.CreateButton(Strings.SearchClear,    false, 320, 12, 80, 30);
            st.AddCategoryButton    = UiTheme.CreateButton(Strings.AddCategory,    false, 415, 13, 90, 28);
            st.RenameCategoryButton = UiTheme.CreateButton(Strings.RenameCategory, false, 513, 13, 90, 28);
            st.DeleteCategoryButton = UiTheme.CreateButton(Strings.DeleteCategory, false, 611, 13, 90, 28);
            infoPanel.Controls.AddRange(new Control[] { st.SearchBox, st.SearchClearButton, st.AddCategoryButton, st.RenameCategoryButton, st.DeleteCategoryButton });
            st.Window.Controls.Add(infoPanel);

            // Acciones grupo
            var actionPanel = new Panel { Location = new Point(0, 135), Size = new Size(st.ClientWidth, 36), BackColor = UiTheme.MutedBack };
            // The scroll arrows start hidden; RenderCategories shows each one only when tabs
            // overflow on that side.
            st.ScrollLeftButton = new Button { Text = Strings.NavLeft, Location = new Point(0, 3), Size = new Size(28, 30),
                                    FlatStyle = FlatStyle.Flat, Font = UiTheme.CaptionFont, BackColor = UiTheme.Accent, ForeColor = UiTheme.TextDark, Cursor = Cursors.Hand, Visible = false };
            st.ScrollRightButton = new Button { Text = Strings.NavRight, Location = new Point(st.ClientWidth - 28, 3), Size = new Size(28, 30),
                                    FlatStyle = FlatStyle.Flat, Font = UiTheme.CaptionFont, BackColor = UiTheme.Accent, ForeColor = UiTheme.TextDark, Cursor = Cursors.Hand, Visible = false };
            st.ScrollLeftButton.FlatAppearance.BorderSize = 0;
            st.ScrollRightButton.FlatAppearance.BorderSize = 0;
            // CategoryBar is later moved and narrowed by RenderCategories to leave room for
            // whichever arrows are visible.
            st.CategoryBar = new Panel { Location = new Point(0, 0), Size = new Size(st.ClientWidth, 45), BackColor = UiTheme.MutedBack };
            actionPanel.Controls.AddRange(new Control[] { st.ScrollLeftButton, st.ScrollRightButton, st.CategoryBar });
            st.Window.Controls.Add(actionPanel);
            st.CategoryOffset = 0;
            // The list is narrowed by one system scroll-bar width and the add button by a second
            // one: with a 17-pixel scroll bar the list is 218 pixels wide and the button 201.
            var listWidth = 235 - SystemInformation.VerticalScrollBarWidth;
            st.AddEntryButton = UiTheme.CreateButton(Strings.AddEntry, false, 5, 179, listWidth - SystemInformation.VerticalScrollBarWidth, 34);
            st.Window.Controls.Add(st.AddEntryButton);

            // The list shows only names; VisibleIndices maps each row back to its index in
            // Entries.
            st.EntryList = new ListBox
            {
                Location = new Point(5, 219),
                Size = new Size(listWidth, 635),
                BackColor = UiTheme.PanelBack, ForeColor = UiTheme.TextDark, Font = UiTheme.BodyFont,
                BorderStyle = BorderStyle.None, SelectionMode = SelectionMode.One, DrawMode = DrawMode.OwnerDrawFixed,
                ItemHeight = 36
            };
            st.EntryList.DrawItem += st.OnDrawEntry;
            st.Window.Controls.Add(st.EntryList);

            st.DetailPanel = new Panel { Location = new Point(245, 179), Size = new Size(522, 675), BackColor = UiTheme.WindowBack };
            st.DetailPanel.AutoScroll = false;
            st.Window.Controls.Add(st.DetailPanel);

            // These buttons sit at y 0 of DetailPanel; the field labels start below them at dy 48.
            st.SaveButton         = UiTheme.CreateButton(Strings.SaveChanges,  false, 20, 0, 108, 34);
            var copyPasswordButton = UiTheme.CreateButton(Strings.CopyPassword, false, 138, 0, 108, 34);
            st.UndoButton         = UiTheme.CreateButton(Strings.Undo,         false, 256, 0, 62, 34);
            st.RedoButton         = UiTheme.CreateButton(Strings.Redo,         false, 328, 0, 62, 34);
            st.DeleteEntryButton  = UiTheme.CreateButton(Strings.DeleteEntry,  false, 400, 0, 110, 34);
            st.DetailPanel.Controls.AddRange(new Control[] { st.SaveButton, copyPasswordButton, st.UndoButton, st.RedoButton, st.DeleteEntryButton });

            st.FieldBoxes         = new Dictionary<string, TextBoxBase>();
            st.ShowPasswordButton = null;

            // The same label strings are the keys of FieldBoxes, so SelectEntry, CommitChanges and
            // OnCopyPassword find each box by its label text.
            var labels = new[] { Strings.FieldEntryName, Strings.FieldUser, Strings.FieldPassword, Strings.FieldDescription };
            // Layout trace: name label at 48, user at 102, password at 156 and description at 210.
            // Each single-line field adds 54, and the 270-pixel description block adds 293, so dy
            // ends at 503.
            int dy = 48;
            foreach (var it in labels)
            {
                bool isDesc = it == Strings.FieldDescription;
                bool isPwd  = it == Strings.FieldPassword;
                st.DetailPanel.Controls.Add(UiTheme.CreateLabel(it + Strings.FieldMandatory, 20, dy, 482, 18, UiTheme.ButtonFont, UiTheme.Primary, ContentAlignment.TopLeft));
                TextBoxBase box;
                if (isPwd) {
                    // Each reveal button gets its own PasswordRevealState, which holds the box and
                    // the button that its click toggles.
                    var reveal = new PasswordRevealState();
                    reveal.PasswordBox = UiTheme.CreateTextBox(20, dy + 22, 412, 28, true, false);
                    box = reveal.PasswordBox;
                    // The button is also kept in ShowPasswordButton so SelectEntry can reset its
                    // caption when it masks the password again.
                    reveal.RevealButton = st.ShowPasswordButton = UiTheme.CreateButton(Strings.Show, false, 440, dy + 22, 62, 28);
                    reveal.RevealButton.Font = UiTheme.CaptionFont;
                    reveal.RevealButton.Click += reveal.OnToggleReveal;
                    st.DetailPanel.Controls.Add(reveal.RevealButton);
                } else if (isDesc) {
                    // The one-pixel padding on a Divider-coloured panel draws the border around
                    // the borderless RichTextBox.
                    var descPanel = new Panel { Location = new Point(20, dy + 22), Size = new Size(482, 270),
                               BackColor = UiTheme.Divider, Padding = new Padding(1) };
                    var rt = new RichTextBox { Dock = DockStyle.Fill, Font = UiTheme.BodyFont,
                               BackColor = UiTheme.InputBack, ForeColor = UiTheme.TextDark };
                    rt.BorderStyle = BorderStyle.None;
                    rt.DetectUrls = true;
                    // Clicked links in the description are opened through the shell; any failure
                    // to start them is swallowed, so a bad link does nothing.
                    rt.LinkClicked += (s, e) => {
                        try { Process.Start(new ProcessStartInfo(e.LinkText!) { UseShellExecute = true }); }
                        catch { }
                    };
                    descPanel.Controls.Add(rt);
                    st.DetailPanel.Controls.Add(descPanel);
                    box = rt;
                } else {
                    box = UiTheme.CreateTextBox(20, dy + 22, 482, 28, false, false);
                }
                // All four boxes share one handler; OnFieldsChanged rechecks every box, not only
                // the sender.
                box.TextChanged += st.OnFieldsChanged;
                // The description box is already inside descPanel, so only the other boxes are
                // added to DetailPanel directly.
                if (!isDesc) st.DetailPanel.Controls.Add(box);
                st.FieldBoxes[it] = box;
                dy += isDesc ? 293 : 54;
            }
            // With dy at 503 after the loop, attachments start at 521, the image strip at 545, the
            // scroll bar at 631 and the info label at 649.
            int attachY = dy + 18;
            st.DetailPanel.Controls.Add(UiTheme.CreateLabel(Strings.Attachments, 20, attachY, 80, 18, UiTheme.ButtonFont, UiTheme.Primary, ContentAlignment.TopLeft));
            // NoFocusButton is used for the attach and paste buttons; OnFormKeyDown checks the
            // focused control before it treats Ctrl+V as an image paste.
            st.AttachFileButton = new NoFocusButton { Text = Strings.AttachFile, Location = new Point(110, attachY - 2), Size = new Size(100, 22),
                                           FlatStyle = FlatStyle.Flat, Font = UiTheme.CaptionFont, BackColor = UiTheme.Primary,
                                           ForeColor = UiTheme.Accent, Cursor = Cursors.Hand };
            st.AttachFileButton.FlatAppearance.BorderColor = UiTheme.Accent;
            st.AttachFileButton.FlatAppearance.BorderSize = 1;
            st.DetailPanel.Controls.Add(st.AttachFileButton);
            st.PasteImageButton = new NoFocusButton { Text = Strings.PasteImage, Location = new Point(218, attachY - 2), Size = new Size(80, 22),
                                           FlatStyle = FlatStyle.Flat, Font = UiTheme.CaptionFont, BackColor = UiTheme.Primary,
                                           ForeColor = UiTheme.Accent, Cursor = Cursors.Hand };
            st.PasteImageButton.FlatAppearance.BorderColor = UiTheme.Accent;
            st.PasteImageButton.FlatAppearance.BorderSize = 1;
            st.DetailPanel.Controls.Add(st.PasteImageButton);
            st.DetailPanel.Controls.Add(UiTheme.CreateLabel(Strings.AttachmentsHint, 306, attachY + 2, 180, 16, UiTheme.CaptionFont, UiTheme.TextMuted, ContentAlignment.TopLeft));

            st.AttachmentPanel = new Panel { Location = new Point(20, attachY + 24), Size = new Size(482, 86),
                                        BackColor = UiTheme.PanelBack };
            st.AttachmentPanel.AutoScroll = false;
            // Starts with a range of 0 and hidden; ShowAttachments sets its range and visibility
            // each time the strip is rebuilt.
            st.AttachmentScrollBar = new HScrollBar { Location = new Point(20, attachY + 24 + 86), Size = new Size(482, 16) };
            st.AttachmentScrollBar.Minimum = 0; st.AttachmentScrollBar.Maximum = 0; st.AttachmentScrollBar.Value = 0;
            st.AttachmentScrollBar.BackColor = UiTheme.InputBack; st.AttachmentScrollBar.Visible = false;
            st.DetailPanel.Controls.Add(st.AttachmentPanel);
            st.DetailPanel.Controls.Add(st.AttachmentScrollBar);
            // -1 means no entry is selected; it indexes Entries, not the list box rows.
            st.SelectedIndex = -1;
            // The attach button and the Ctrl+V shortcut call these delegates rather than the
            // methods directly.
            st.FileSelectedAction = st.AddAttachmentFromPath;
            st.AttachImageAction = st.AddImageFromClipboard;
            st.AttachFileButton.Click += st.OnAttachImage;
            st.PasteImageButton.Click += st.OnPasteImage;
            st.InfoLabel = UiTheme.CreateLabel(string.Empty, 20, attachY + 24 + 86 + 18, 482, 20, UiTheme.CaptionFont, UiTheme.TextMuted, ContentAlignment.MiddleCenter);
            st.DetailPanel.Controls.Add(st.InfoLabel);

            // Aviso versión
            var noticePanel = new Panel { Dock = DockStyle.Bottom, Height = 28, BackColor = UiTheme.Primary };
            st.StatusLabel = new Label { Text = st.StatusText, Location = new Point(15, 0), Size = new Size(762, 28),
                                        TextAlign = ContentAlignment.MiddleRight, Font = UiTheme.CaptionFont, ForeColor = Color.FromArgb(148, 180, 200), BackColor = Color.Transparent };
            noticePanel.Controls.Add(st.StatusLabel);
            var noticeLbl = new Label { Text = Strings.NoticeDemoText, Dock = DockStyle.Fill,
                                        TextAlign = ContentAlignment.MiddleCenter, Font = UiTheme.CaptionFont, ForeColor = Color.FromArgb(148, 180, 200), BackColor = Color.Transparent };
            // noticeLbl fills the whole bar while StatusLabel, added first, sits over it with
            // right-aligned text.
            noticeLbl.SendToBack();
            noticePanel.Controls.Add(noticeLbl);
            st.Window.Controls.Add(noticePanel);
            // The list and the detail panel are stretched down to the top of the 28-pixel notice
            // bar, whatever the client height of the fixed-size form is.
            var remaining = st.Window.ClientSize.Height - noticePanel.Height;
            st.EntryList.Height   = remaining - st.EntryList.Top;
            st.DetailPanel.Height = remaining - st.DetailPanel.Top;

            st.VisibleIndices = new List<int>();
            st.SearchText     = string.Empty;

            st.ScrollLeftButton.Click += st.OnScrollCategoriesLeft;
            st.ScrollRightButton.Click += st.OnScrollCategoriesRight;
            st.AddEntryButton.Click += st.OnAddEntry;
            st.EntryList.SelectedIndexChanged += st.OnEntrySelected;
            st.SearchBox.TextChanged += st.OnSearchTextChanged;
            st.SearchBox.KeyDown += st.OnSearchKeyDown;
            st.SearchClearButton.Click += st.OnSearchClear;
            st.SearchBlinkTimer.Tick += st.OnSearchBlink;
            st.SaveButton.Click += st.OnCommitClick;
            st.SaveBlinkTimer.Tick += st.OnSaveBlink;
            st.Window.KeyDown += st.OnFormKeyDown;
            copyPasswordButton.Click += st.OnCopyPassword;
            st.DeleteEntryButton.Click += st.OnDeleteEntry;
            st.UndoButton.Click += st.OnUndo;
            st.RedoButton.Click += st.OnRedo;
            st.LastActivity = DateTime.Now;
            // Registered application-wide, so input anywhere in the process resets LastActivity
            // through ResetActivity; OnFormClosing removes it again.
            st.IdleFilter = new ActivityFilter(st.ResetActivity);
            Application.AddMessageFilter(st.IdleFilter);
            st.IdleTimer.Tick += st.OnIdleCheck;
            st.Window.FormClosing += st.OnFormClosing;
            st.AddCategoryButton.Click += st.OnAddCategory;
            st.RenameCategoryButton.Click += st.OnRenameCategory;
            st.DeleteCategoryButton.Click += st.OnDeleteCategory;
            // Categories, the list, the read-only state and the idle timer are set up in OnShown,
            // once the window exists, and not here.
            st.Window.Shown += st.OnShown;
            // ShowDialog blocks until the window closes; everything after it runs once the
            // handlers have finished.
            st.Window.ShowDialog();
            // The timers are created outside the form's control tree, so they are disposed here
            // one by one.
            st.Window.Dispose(); st.IdleTimer.Dispose(); st.SaveBlinkTimer.Dispose(); st.SearchBlinkTimer.Dispose();
            return (st.Reopen, st.FilePath, st.ReadOnly);
        }

        /// <summary>
        /// Holds every control and all working data of one vault window; each event handler is a
        /// method on this object, so they all read and write the same fields.
        /// </summary>
        private sealed class VaultState
        {
            public Form Window = null!;
            public License? License;
            /// <summary>
            /// The unlock password text; OnUnlock replaces it and it is used for LoadLicense at
            /// startup.
            /// </summary>
            public string Key = "";
            public bool Reopen;
            public System.Windows.Forms.Timer IdleTimer = null!;
            public string FilePath = "";
            /// <summary>
            /// Working copy of the records; undo, redo and the read-only reload replace this
            /// reference with newly built lists.
            /// </summary>
            public List<BackupRecord> Entries = null!;
            public List<string> Categories = null!;
            public byte[] VaultKey = null!;
            public ListBox EntryList = null!;
            /// <summary>
            /// While true, OnFieldsChanged ignores text changes, so loading or clearing the boxes
            /// from code does not mark them dirty.
            /// </summary>
            public bool SuppressFieldEvents;
            public Dictionary<string, TextBoxBase> FieldBoxes = null!;
            /// <summary>
            /// Field texts as last loaded or committed, keyed like FieldBoxes; IsFieldModified
            /// compares against this snapshot.
            /// </summary>
            public Dictionary<string, string> SavedValues = null!;
            public bool Dirty;
            public System.Windows.Forms.Timer SaveBlinkTimer = null!;
            public Button SaveButton = null!;
            public Color SaveBackColor, SaveForeColor;
            public Panel DetailPanel = null!;
            public int SelectedIndex;
            /// <summary>
            /// Pipe-joined attachment list edited but not yet committed; null means the entry's
            /// stored attachments are unchanged.
            /// </summary>
            public string? PendingAttachments;
            public Panel AttachmentPanel = null!;
            public bool ReadOnly;
            /// <summary>
            /// True when the current category's position is at or beyond the license limit;
            /// SetReadOnly then blocks editing of it.
            /// </summary>
            public bool CategoryLocked;
            public HScrollBar AttachmentScrollBar = null!;
            public Action<string> FileSelectedAction = null!;
            public Action AttachImageAction = null!;
            /// <summary>
            /// Each stack entry is a full ProfileStore.Serialize snapshot of Entries and
            /// Categories.
            /// </summary>
            public Stack<string> UndoStack = null!, RedoStack = null!;
            public Label InfoLabel = null!;
            /// <summary>
            /// Categories waiting for deletion; CommitChanges removes them and their entries.
            /// </summary>
            public HashSet<string> MarkedForDeletion = null!;
            public Button? ShowPasswordButton;
            /// <summary>
            /// Maps each list-box row to an index in Entries, in the same sorted order as the rows.
            /// </summary>
            public List<int> VisibleIndices = null!;
            public string CurrentCategory = "";
            public string SearchText = "";
            public Panel CategoryBar = null!;
            /// <summary>
            /// Horizontal pixel offset of the first category tab; it is zero or negative and is
            /// changed in 110-pixel steps.
            /// </summary>
            public int CategoryOffset;
            public int ClientWidth;
            public Button ScrollLeftButton = null!, ScrollRightButton = null!;
            public TextBox SearchBox = null!;
            public System.Windows.Forms.Timer SearchBlinkTimer = null!;
            public Button SearchClearButton = null!;
            public Color SearchBackColor, SearchForeColor;
            public bool BlinkState;
            /// <summary>
            /// Stacks of category names that record marking and unmarking for deletion, kept apart
            /// from the snapshot stacks; OnUndo and OnRedo try these first.
            /// </summary>
            public Stack<string> DeleteUndoStack = null!, DeleteRedoStack = null!;
            public bool SaveBlink;
            public DateTime LastActivity;
            public ActivityFilter IdleFilter = null!;
            public Label StatusLabel = null!;
            public string StatusText = "";
            public Button AddEntryButton = null!;
            public Button DeleteEntryButton = null!;
            public Button UndoButton = null!;
            public Button RedoButton = null!;
            public Button AddCategoryButton = null!;
            public Button RenameCategoryButton = null!;
            public Button DeleteCategoryButton = null!;
            public Button ChangePasswordButton = null!;
            public Button RelocateButton = null!;
            public NoFocusButton AttachFileButton = null!;
            public NoFocusButton PasteImageButton = null!;
            public Panel FocusPanel = null!;

            internal void OnShowLicense(object? sender, EventArgs e) => UpdateDialog.Show(Window, License);

            /// <summary>
            /// On a confirmed prompt, stores the new password text in Key, stops the idle timer so
            /// it can't fire during the close, and closes with Reopen set. Cancelling leaves the
            /// window as it is.
            /// </summary>
            internal void OnUnlock(object? sender, EventArgs e)
            {
                using (var prompt = new PasswordPromptDialog(Strings.AppName))
                {
                    if (prompt.ShowDialog() == DialogResult.OK)
                    {
                        Key = prompt.GetValue();
                        MessageBoxes.Show(Strings.UnlockedMessage, Strings.UnlockedTitle);
                        Reopen = true;
                        IdleTimer.Stop();
                        Window.Close();
                    }
                }
            }

            internal void OnChangePassword(object? sender, EventArgs e)
            {
                // Owner gives the dialog access to this state, so its OK handler can save the
                // vault with the new key and close this window.
                var dialog = new SetPasswordDialog { Owner = this };
                dialog.Form = new Form { Text = Strings.ChangePasswordTitle, Size = new Size(400, 320), StartPosition = FormStartPosition.CenterParent,
                                FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, BackColor = UiTheme.WindowBack };
                try
                {
                    var topBar = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = UiTheme.Primary };
                    topBar.Controls.Add(UiTheme.CreateLabel(Strings.ChangePasswordTitle, 0, 0, 400, 48, UiTheme.SubtitleFont, UiTheme.Accent, ContentAlignment.MiddleCenter));
                    dialog.Form.Controls.Add(topBar);
                    var topBarLine = new Panel { Dock = DockStyle.Bottom, Height = 3, BackColor = UiTheme.Accent };
                    topBar.Controls.Add(topBarLine); topBarLine.BringToFront();
                    dialog.Form.Controls.Add(UiTheme.CreateLabel(Strings.CurrentPassword, 20, 52, 200, 18, UiTheme.CaptionFont, UiTheme.Primary, ContentAlignment.TopLeft));
                    dialog.Form.Controls.Add(UiTheme.CreateLabel(Strings.NewPassword, 20, 96, 200, 18, UiTheme.CaptionFont, UiTheme.Primary, ContentAlignment.TopLeft));
                    dialog.Form.Controls.Add(UiTheme.CreateLabel(Strings.ConfirmPassword, 20, 140, 200, 18, UiTheme.CaptionFont, UiTheme.Primary, ContentAlignment.TopLeft));
                    dialog.PasswordBox = UiTheme.CreateTextBox(20, 70, 340, 28, true, false);
                    dialog.NewPasswordBox = UiTheme.CreateTextBox(20, 114, 340, 28, true, false);
                    dialog.ConfirmPasswordBox = UiTheme.CreateTextBox(20, 158, 340, 28, true, false);
                    dialog.MessageLabel = UiTheme.CreateLabel(string.Empty, 20, 192, 350, 18, UiTheme.CaptionFont, Color.FromArgb(180, 40, 40), ContentAlignment.MiddleCenter);
                    dialog.OkButton = UiTheme.CreateButton(Strings.Accept, true, 20, 220, 170, 36);
                    var cancel = UiTheme.CreateButton(Strings.Cancel, false, 200, 220, 150, 36);
                    dialog.Form.Controls.AddRange(new Control[] { dialog.PasswordBox, dialog.NewPasswordBox, dialog.ConfirmPasswordBox, dialog.MessageLabel, dialog.OkButton, cancel });
                    dialog.OkButton.Click += dialog.OnOkClick;
                    cancel.Click += dialog.OnCancelClick;
                    dialog.Form.AcceptButton = dialog.OkButton; dialog.Form.CancelButton = cancel;
                    dialog.Form.Shown += dialog.OnShown;
                    // ShowDialog without an owner argument; the form is disposed in finally even
                    // if building or showing it throws.
                    dialog.Form.ShowDialog();
                }
                finally { dialog.Form?.Dispose(); }
            }

            /// <summary>
            /// With no license, IsPersistent is taken as true.
            /// </summary>
            internal void OnBackup(object? sender, EventArgs e)
            {
                SettingsDialog.ShowSettingsDialog(FilePath, License?.IsPersistent ?? true, Window);
            }

            /// <summary>
            /// An empty result or the same path changes nothing; a new path is written to the
            /// registry value named by Strings.AppName before the window closes with Reopen set, so
            /// Show returns the new path.
            /// </summary>
            internal void OnRelocate(object? sender, EventArgs e)
            {
                string path = FilePickerDialog.ShowFilePicker(FilePath);
                if (!string.IsNullOrEmpty(path) && path != FilePath)
                {
                    FilePath = path;
                    RegistryStore.WriteValue(Strings.AppName, path);
                    Reopen = true;
                    IdleTimer.Stop();
                    Window.Close();
                }
            }

            /// <summary>
            /// Owner-drawn rows: selected rows get the Accent background, text is centred and
            /// trimmed with an ellipsis, and a one-pixel divider runs along the bottom edge of each
            /// 36-pixel row.
            /// </summary>
            internal void OnDrawEntry(object? sender, DrawItemEventArgs e)
            {
                // The list raises DrawItem with index -1 when it has no items; there is nothing to
                // draw then.
                if (e.Index < 0) return;
                Color back = (e.State & DrawItemState.Selected) != 0 ? UiTheme.Accent : UiTheme.PanelBack;
                using (var backBrush = new SolidBrush(back))
                using (var foreBrush = new SolidBrush(UiTheme.Primary))
                using (var dividerPen = new Pen(UiTheme.Divider))
                {
                    e.Graphics.FillRectangle(backBrush, e.Bounds);
                    using var format = new StringFormat { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, Alignment = StringAlignment.Center };
                    e.Graphics.DrawString(EntryList.Items[e.Index]?.ToString() ?? string.Empty, UiTheme.ButtonFont, foreBrush, e.Bounds, format);
                    e.Graphics.DrawLine(dividerPen, e.Bounds.X, e.Bounds.Bottom - 1, e.Bounds.Right, e.Bounds.Bottom - 1);
                }
            }

            /// <summary>
            /// Dirty is recomputed over all fields instead of being set to true, so typing a field
            /// back to its saved text stops the save button blinking.
            /// </summary>
            internal void OnFieldsChanged(object? sender, EventArgs e)
            {
                if (SuppressFieldEvents) return;
                Dirty = FieldBoxes.Any(IsFieldModified);
                // The blink timer is started only if it is stopped, so repeated keystrokes don't
                // restart its 400 ms cycle.
                if (Dirty) { if (!SaveBlinkTimer.Enabled) SaveBlinkTimer.Start(); }
                else { SaveBlinkTimer.Stop(); SaveButton.BackColor = SaveBackColor; SaveButton.ForeColor = SaveForeColor; }
            }

            /// <summary>
            /// A field missing from SavedValues is compared against the empty string, so a box with
            /// text counts as modified.
            /// </summary>
            internal bool IsFieldModified(KeyValuePair<string, TextBoxBase> field)
                => field.Value.Text != (SavedValues.TryGetValue(field.Key, out var saved) ? saved : string.Empty);

            /// <summary>
            /// Rebuilds the attachment strip for the selected entry, keeping uncommitted changes:
            /// PendingAttachments wins over the stored list when it is not null.
            /// </summary>
            internal void ReloadDetails()
            {
                // Removes DetailPanel buttons whose Tag equals Strings.ClearTag before the strip
                // is redrawn.
                foreach (var button in DetailPanel.Controls.OfType<Button>().Where(b => b.Tag?.ToString() == Strings.ClearTag).ToList())
                    DetailPanel.Controls.Remove(button);
                string list = SelectedIndex < 0 || SelectedIndex >= Entries.Count
                    ? string.Empty
                    : PendingAttachments ?? Entries[SelectedIndex].GetAttachments();
                ShowAttachments(list);
            }

            /// <summary>
            /// Unlike ReloadDetails, this discards PendingAttachments first, so it always shows the
            /// entry's stored attachments.
            /// </summary>
            internal void ShowSelectedDetails()
            {
                PendingAttachments = null;
                string list = SelectedIndex >= 0 && SelectedIndex < Entries.Count ? Entries[SelectedIndex].GetAttachments() : string.Empty;
                ShowAttachments(list);
            }

            /// <summary>
            /// Rebuilds the image strip from a pipe-separated list of base64 images. Each image
            /// gets a 140-pixel frame at a 148-pixel step, and the strip is moved by the horizontal
            /// scroll bar rather than by panel scrolling.
            /// </summary>
            internal void ShowAttachments(string list)
            {
                AttachmentPanel.Controls.Clear();
                // Built-in panel scrolling is switched off; OnAttachmentScroll moves the strip
                // itself instead.
                AttachmentPanel.AutoScroll = false;
                AttachmentPanel.HorizontalScroll.Enabled = false;
                AttachmentPanel.VerticalScroll.Enabled = false;
                AttachmentPanel.VerticalScroll.Visible = false;
                if (SelectedIndex < 0 || SelectedIndex >= Entries.Count) return;
                var images = ImageBase64Codec.SplitPipeList(list);
                if (images.Count == 0) return;
                // Example: 3 images give 4 + 3 × 148 = 448 pixels, which fits the 482-pixel panel;
                // 4 images give 596 pixels, an overflow of 114.
                int totalWidth = 4 + images.Count * 148;
                int height = 86;
                // The strip is at least as wide as the panel, so its background fills the panel
                // even with one image.
                var strip = new Panel { Location = new Point(0, -4), Size = new Size(Math.Max(totalWidth, AttachmentPanel.Width), height + 4), BackColor = UiTheme.PanelBack };
                AttachmentPanel.Controls.Add(strip);
                strip.SendToBack();
                int x = 4;
                foreach (string data in images)
                {
                    var item = new ImageItem { Owner = this, ImageData = data };
                    Image? image = ImageBase64Codec.Base64ToImage(data);
                    // Items that don't decode to an image are skipped and get no frame.
                    if (image != null)
                    {
                        var frame = new Panel { Location = new Point(x, 4), Size = new Size(140, 82), BackColor = UiTheme.WindowBack };
                        item.Image = image;
                        var picture = new PictureBox { Image = item.Image, SizeMode = PictureBoxSizeMode.Zoom, Dock = DockStyle.Fill, Cursor = Cursors.Hand, BackColor = UiTheme.WindowBack };
                        picture.MouseClick += item.OnImageMouseClick;
                        frame.Controls.Add(picture);
                        strip.Controls.Add(frame);
                        x += 148;
                    }
                }
                int overflow = Math.Max(0, totalWidth - AttachmentPanel.Width);
                AttachmentScrollBar.Visible = overflow > 0;
                AttachmentScrollBar.Minimum = 0;
                // A scroll bar's highest Value is Maximum − LargeChange + 1, so adding LargeChange
                // − 1 lets Value reach exactly the overflow. With the default LargeChange of 10
                // and an overflow of 114, Maximum is 123 and the top Value is 114.
                AttachmentScrollBar.Maximum = overflow > 0 ? overflow + AttachmentScrollBar.LargeChange - 1 : 0;
                AttachmentScrollBar.Enabled = overflow > 0;
                AttachmentScrollBar.Value = 0;
                // Removing before adding keeps exactly one subscription however many times the
                // strip is rebuilt.
                AttachmentScrollBar.Scroll -= OnAttachmentScroll;
                AttachmentScrollBar.Scroll += OnAttachmentScroll;
            }

            /// <summary>
            /// Controls[0] is the strip; ShowAttachments clears the panel and adds only the strip,
            /// so the strip is the only child.
            /// </summary>
            internal void OnAttachmentScroll(object? sender, ScrollEventArgs e)
            {
                if (AttachmentPanel.Controls.Count > 0)
                    AttachmentPanel.Controls[0].Left = -AttachmentScrollBar.Value;
            }

            /// <summary>
            /// Appends the file as a base64 item to the pending list, starting from the stored
            /// attachments if nothing is pending yet. Dirty is set directly, because attachments
            /// aren't covered by IsFieldModified. Any read or encode error is shown in a message
            /// box, and then the pending list is left unchanged.
            /// </summary>
            internal void AddAttachmentFromPath(string path)
            {
                try
                {
                    string data = ImageBase64Codec.FileToBase64(path);
                    // OnAttachImage refuses to run with no selection, so the empty-list branch is
                    // a guard for other callers.
                    string current = SelectedIndex < 0 ? string.Empty : PendingAttachments ?? Entries[SelectedIndex].GetAttachments();
                    var list = ImageBase64Codec.SplitPipeList(current);
                    list.Add(data);
                    PendingAttachments = ImageBase64Codec.JoinPipeList(list);
                    Dirty = true;
                    if (!SaveBlinkTimer.Enabled) SaveBlinkTimer.Start();
                    ReloadDetails();
                }
                catch (Exception ex) { MessageBoxes.Show(Strings.ErrorAttachFile + ex.Message); }
            }

            /// <summary>
            /// Same append as AddAttachmentFromPath, with a clipboard bitmap as the source. Two
            /// clipboard formats named in Strings are tried in turn; if neither gives a Bitmap, the
            /// method returns silently without a message.
            /// </summary>
            internal void AddImageFromClipboard()
            {
                try
                {
                    if (!Clipboard.ContainsImage()) { MessageBoxes.Show(Strings.NoImageInClipboard); return; }
                    IDataObject? dataObject = Clipboard.GetDataObject();
                    var bitmap = (dataObject?.GetData(Strings.ClipboardBitmapFormat) as Bitmap) ?? (dataObject?.GetData(Strings.ClipboardDibFormat) as Bitmap);
                    if (bitmap == null) return;
                    string data = ImageBase64Codec.ImageToBase64(bitmap);
                    string current = SelectedIndex < 0 ? string.Empty : PendingAttachments ?? Entries[SelectedIndex].GetAttachments();
                    var list = ImageBase64Codec.SplitPipeList(current);
                    list.Add(data);
                    PendingAttachments = ImageBase64Codec.JoinPipeList(list);
                    Dirty = true;
                    if (!SaveBlinkTimer.Enabled) SaveBlinkTimer.Start();
                    ReloadDetails();
                }
                catch (Exception ex) { MessageBoxes.Show(Strings.ErrorPasteImage + ex.Message); }
            }

            /// <summary>
            /// Goes through FileSelectedAction, which Show sets to AddAttachmentFromPath;
            /// cancelling the file dialog does nothing.
            /// </summary>
            internal void OnAttachImage(object? sender, EventArgs e)
            {
                if (SelectedIndex < 0) { MessageBoxes.Show(Strings.NoEntrySelected); return; }
                using (var ofd = new OpenFileDialog { Filter = Strings.FilterImageFiles, Title = Strings.OpenImageTitle })
                {
                    if (ofd.ShowDialog() == DialogResult.OK)
                        FileSelectedAction(ofd.FileName);
                }
            }

            internal void OnPasteImage(object? sender, EventArgs e)
            {
                if (SelectedIndex < 0) { MessageBoxes.Show(Strings.NoEntrySelected); return; }
                AttachImageAction();
            }

            /// <summary>
            /// Snapshots the whole vault before a change and clears redo, so any new edit ends the
            /// redo chain.
            /// </summary>
            internal void PushUndo()
            {
                UndoStack.Push(ProfileStore.Serialize(Entries, Categories));
                RedoStack.Clear();
            }

            /// <summary>
            /// Writes Entries and Categories with the current VaultKey, keeping the salt that is
            /// already in the file so the key derived from it keeps matching.
            /// </summary>
            internal void SaveVault()
            {
                ProfileStore.SaveProfile(FilePath, VaultKey, ProfileStore.ReadSalt(FilePath) ?? new byte[16], Entries, Categories);
            }

            /// <summary>
            /// Empties all fields with events suppressed and snapshots the empty texts as saved, so
            /// the blank form doesn't count as modified. Pending attachments and the attachment
            /// strip are discarded too.
            /// </summary>
            internal void ClearFields()
            {
                SuppressFieldEvents = true;
                foreach (var tb in FieldBoxes.Values) tb.Text = string.Empty;
                InfoLabel.Text = string.Empty;
                SuppressFieldEvents = false;
                SavedValues = FieldBoxes.ToDictionary(kv => kv.Key, kv => kv.Value.Text);
                Dirty = false;
                // Categories marked for deletion still need a commit, so the save button keeps
                // blinking while any are marked.
                if (MarkedForDeletion.Count == 0)
                {
                    SaveBlinkTimer.Stop();
                    SaveButton.BackColor = SaveBackColor; SaveButton.ForeColor = SaveForeColor;
                }
                AttachmentPanel.Controls.Clear();
                foreach (var button in DetailPanel.Controls.OfType<Button>().Where(b => b.Tag?.ToString() == Strings.ClearTag).ToList())
                    DetailPanel.Controls.Remove(button);
                PendingAttachments = null;
            }

            /// <summary>
            /// Loads Entries[index] into the fields; index must be a valid Entries index, because
            /// it is used without a range check. The password is masked again, the snapshot is
            /// retaken and Dirty is cleared, which drops any uncommitted edits of the previous
            /// entry.
            /// </summary>
            internal void SelectEntry(int index)
            {
                SelectedIndex = index;
                var entry = Entries[index];
                SuppressFieldEvents = true;
                FieldBoxes[Strings.FieldEntryName].Text = entry.GetName();
                FieldBoxes[Strings.FieldUser].Text = entry.GetUser();
                ((TextBox)FieldBoxes[Strings.FieldPassword]).PasswordChar = '●';
                FieldBoxes[Strings.FieldPassword].Text = entry.GetPassword();
                if (ShowPasswordButton != null)
                    ShowPasswordButton.Text = Strings.Show;
                FieldBoxes[Strings.FieldDescription].Text = entry.GetDescription();
                if (FieldBoxes[Strings.FieldDescription] is RichTextBox rt) { rt.DetectUrls = false; rt.DetectUrls = true; }
                InfoLabel.Text = Strings.InfoCreated + entry.GetCreatedAt() + Strings.InfoUpdated + entry.GetUpdatedAt();
                SuppressFieldEvents = false;
                SavedValues = FieldBoxes.ToDictionary(kv => kv.Key, kv => kv.Value.Text);
                Dirty = false;
                SaveBlinkTimer.Stop();
                SaveButton.BackColor = SaveBackColor; SaveButton.ForeColor = SaveForeColor;
                ShowSelectedDetails();
            }

            /// <summary>
            /// Rebuilds the list from entries in CurrentCategory that match SearchText
            /// (case-insensitive, in name, user or description), sorted by name. It then selects
            /// the row named selectName, or else the first row; with no rows, it clears the
            /// selection and the fields.
            /// </summary>
            internal void RefreshList(string? selectName = null)
            {
                EntryList.BeginUpdate();
                EntryList.Items.Clear();
                VisibleIndices.Clear();
                var visibles = new List<(int Idx, string Name)>();
                for (int i = 0; i < Entries.Count; i++)
                {
                    var e = Entries[i];
                    if (e.GetGroup() != CurrentCategory) continue;
                    if (string.IsNullOrEmpty(SearchText) || e.GetName().Contains(SearchText, StringComparison.OrdinalIgnoreCase) || e.GetUser().Contains(SearchText, StringComparison.OrdinalIgnoreCase) || e.GetDescription().Contains(SearchText, StringComparison.OrdinalIgnoreCase))
                        visibles.Add((i, e.GetName()));
                }
                // OrderBy is stable, so entries with equal names keep their order in Entries.
                visibles = visibles.OrderBy(x => x.Name).ToList();
                int matchIdx = -1;
                foreach (var (idx, name) in visibles)
                {
                    EntryList.Items.Add(name);
                    VisibleIndices.Add(idx);
                    // With duplicate names the last match wins: two visible entries named "Mail"
                    // at rows 2 and 3 give matchIdx 3.
                    if (selectName != null && name == selectName) matchIdx = VisibleIndices.Count - 1;
                }
                EntryList.EndUpdate();
                if (matchIdx < 0 && VisibleIndices.Count > 0) matchIdx = 0;
                if (matchIdx >= 0)
                {
                    EntryList.SelectedIndex = matchIdx;
                    // Selecting a row here runs SelectEntry, which reloads the fields and clears
                    // Dirty, so callers must commit or drop edits first.
                    SelectEntry(VisibleIndices[matchIdx]);
                    return;
                }
                EntryList.SelectedIndex = -1;
                SelectedIndex = -1;
                ClearFields();
            }

            /// <summary>
            /// Only positions count: with MaxDevices 2 and Categories [A, B, C], C has index 2, so
            /// 2 ≥ 2 locks it while A and B stay editable. A name not in the list is placed at
            /// Count, so it is locked whenever Count is at or above the limit.
            /// </summary>
            internal bool IsCategoryBeyondLimit(string category)
            {
                int max = License?.MaxDevices ?? 999999;
                if (max >= 999999) return false;
                int categoryIdx = Categories.IndexOf(category);
                if (categoryIdx < 0) categoryIdx = Categories.Count;
                return categoryIdx >= max;
            }

            /// <summary>
            /// Rebuilds every category tab from scratch. It adds any missing entry groups first,
            /// lays the 100-pixel tabs out 105 pixels apart starting at CategoryOffset, then shows
            /// the scroll arrows and narrows the bar as needed.
            /// </summary>
            internal void RenderCategories()
            {
                CategoryBar.SuspendLayout();
                CategoryBar.Controls.Clear();
                foreach (var g in Entries.Select(e => e.GetGroup()).Distinct())
                    if (!Categories.Contains(g)) Categories.Add(g);
                if (Categories.Count == 0) Categories.Add(Strings.Grupo001);
                int bx = CategoryOffset;
                foreach (var category in Categories)
                {
                    var drag = new DragReorderHandler();
                    bool marked = MarkedForDeletion.Contains(category);
                    var btn = new Button
                    {
                        Text = category, Location = new Point(bx, 3), Size = new Size(100, 30),
                        FlatStyle = FlatStyle.Flat,
                        Font = marked ? new Font(UiTheme.ButtonFont, FontStyle.Bold | FontStyle.Strikeout) : UiTheme.ButtonFont,
                        Cursor = Cursors.Hand,
                        BackColor = category == CurrentCategory ? UiTheme.Accent : UiTheme.Primary,
                        ForeColor = category == CurrentCategory ? UiTheme.TextDark : UiTheme.Accent,
                        Tag = category
                    };
                    btn.FlatAppearance.BorderColor = UiTheme.Accent;
                    btn.FlatAppearance.BorderSize = category == CurrentCategory ? 0 : 1;
                    btn.Click += OnCategoryClick;
                    // Reordering by drag is allowed only when the vault is writable and the
                    // license has no category limit, because moving a category changes which
                    // positions IsCategoryBeyondLimit locks.
                    drag.DragEnabled = !ReadOnly && !((License?.MaxDevices ?? 999999) < 999999);
                    btn.AllowDrop = drag.DragEnabled;
                    drag.DragStart = Point.Empty;
                    btn.MouseDown += drag.OnMouseDownRecord;
                    btn.MouseMove += drag.OnMouseMoveDrag;
                    // Only string payloads, the category names sent by DragReorderHandler, are
                    // accepted; the thick border marks the drop target until OnCategoryDragLeave
                    // or the rebuild after a drop resets it.
                    btn.DragEnter += (s, e) =>
                    {
                        if (e.Data!.GetDataPresent(typeof(string)))
                        {
                            e.Effect = DragDropEffects.Move;
                            ((Button)s!).FlatAppearance.BorderColor = UiTheme.Primary;
                            ((Button)s!).FlatAppearance.BorderSize = 3;
                        }
                    };
                    btn.DragLeave += OnCategoryDragLeave;
                    btn.DragDrop += OnCategoryDrop;
                    CategoryBar.Controls.Add(btn);
                    bx += 105;
                }
                // Example: 8 tabs span 8 × 105 = 840 pixels. At offset 0 on a 784-pixel client
                // width only the right arrow shows, and the bar is 784 − 4 − 34 = 746 pixels wide.
                int totalW = bx - CategoryOffset;
                bool hasL = CategoryOffset < 0;
                bool hasR = totalW + CategoryOffset > ClientWidth;
                ScrollLeftButton.Visible = hasL; ScrollRightButton.Visible = hasR;
                int lPad = hasL ? 34 : 4; int rPad = hasR ? 34 : 4;
                ScrollLeftButton.Location  = new Point(0, 3);
                ScrollRightButton.Location = new Point(ClientWidth - 28, 3);
                CategoryBar.Location = new Point(lPad, 0);
                CategoryBar.Width = ClientWidth - lPad - rPad;
                CategoryBar.ResumeLayout();
            }

            /// <summary>
            /// Switching category recomputes the lock before redrawing and reapplies SetReadOnly,
            /// so the buttons match the new tab. Uncommitted field edits are dropped by
            /// RefreshList's SelectEntry without a prompt.
            /// </summary>
            internal void OnCategoryClick(object? sender, EventArgs e)
            {
                CurrentCategory = (string)((Button)sender!).Tag!;
                CategoryLocked = IsCategoryBeyondLimit(CurrentCategory);
                RenderCategories();
                RefreshList();
                SetReadOnly(ReadOnly);
            }

            internal void OnCategoryDragLeave(object? sender, EventArgs e)
            {
                var btn = (Button)sender!;
                var name = (string)btn.Tag!;
                btn.FlatAppearance.BorderColor = UiTheme.Accent;
                btn.FlatAppearance.BorderSize = name == CurrentCategory ? 0 : 1;
            }

            /// <summary>
            /// Moves the dragged category so that it lands just before the target. Example: [A, B,
            /// C, D] with D dropped on B gives [A, D, B, C], and A dropped on C gives [B, A, C, D].
            /// The new order is saved at once but is not pushed to the undo stack.
            /// </summary>
            internal void OnCategoryDrop(object? sender, DragEventArgs e)
            {
                var text = (string)e.Data!.GetData(typeof(string))!;
                var target = (string)((Button)sender!).Tag!;
                if (text == target) return;
                int current = Categories.IndexOf(text), targetIdx = Categories.IndexOf(target);
                if (current < 0 || targetIdx < 0) return;
                Categories.RemoveAt(current);
                // The target's index is looked up again after the removal, because removing an
                // earlier item shifts it left by one.
                targetIdx = Categories.IndexOf(target);
                Categories.Insert(targetIdx, text);
                SaveVault();
                RenderCategories();
            }

            internal void OnScrollCategoriesLeft(object? sender, EventArgs e)
            {
                // Clamped at 0, so the first tab never moves right of its start.
                CategoryOffset = Math.Min(0, CategoryOffset + 110);
                RenderCategories();
            }

            /// <summary>
            /// No lower bound here; the right arrow hides once the tabs' right edge fits the client
            /// width, which stops further clicks.
            /// </summary>
            internal void OnScrollCategoriesRight(object? sender, EventArgs e)
            {
                CategoryOffset -= 110;
                RenderCategories();
            }

            /// <summary>
            /// Builds the add-entry form in code; AddEntryDialog.OnSaveClick does the insert, and
            /// the form is disposed in finally however it closes.
            /// </summary>
            internal void OnAddEntry(object? sender, EventArgs e)
            {
                var dialog = new AddEntryDialog { Owner = this };
                dialog.Form = new Form { Text = Strings.AddEntryTitle, Size = new Size(460, 430), StartPosition = FormStartPosition.CenterParent,
                                      FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, BackColor = UiTheme.WindowBack };
                try
                {
                    var topBar = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = UiTheme.Primary };
                    topBar.Controls.Add(UiTheme.CreateLabel(Strings.AddEntry, 0, 0, 460, 48, UiTheme.SubtitleFont, UiTheme.Accent, ContentAlignment.MiddleCenter));
                    dialog.Form.Controls.Add(topBar);
                    var topBarLine = new Panel { Dock = DockStyle.Bottom, Height = 3, BackColor = UiTheme.Accent };
                    topBar.Controls.Add(topBarLine); topBarLine.BringToFront();
                    dialog.FieldBoxes = new Dictionary<string, TextBox>();
                    int y = 62;
                    foreach (var it in new[] { Strings.FieldEntryName, Strings.FieldUser, Strings.FieldPassword, Strings.FieldDescription })
                    {
                        dialog.Form.Controls.Add(UiTheme.CreateLabel(it + Strings.FieldMandatory, 30, y, 400, 18, UiTheme.ButtonFont, UiTheme.Primary, ContentAlignment.TopLeft));
                        var tb = UiTheme.CreateTextBox(30, y + 20, 400, 28, false, false);
                        dialog.Form.Controls.Add(tb);
                        dialog.FieldBoxes[it] = tb;
                        y += 58;
                    }
                    dialog.ErrorLabel = UiTheme.CreateLabel(string.Empty, 30, y, 400, 18, UiTheme.CaptionFont, Color.FromArgb(180, 40, 40), ContentAlignment.MiddleCenter);
                    dialog.Form.Controls.Add(dialog.ErrorLabel);
                    y += 24;
                    var save = UiTheme.CreateButton(Strings.AddEntrySave, true, 82, y, 160, 38);
                    var cancel = UiTheme.CreateButton(Strings.Cancel, false, 258, y, 120, 38);
                    dialog.Form.Controls.AddRange(new Control[] { save, cancel, dialog.ErrorLabel });
                    dialog.Form.AcceptButton = save;
                    dialog.Form.CancelButton = cancel;
                    save.Click += dialog.OnSaveClick;
                    cancel.Click += dialog.OnCancelClick;
                    dialog.Form.Shown += dialog.OnShown;
                    dialog.Form.ShowDialog(Window);
                }
                finally { dialog.Form?.Dispose(); }
            }

            /// <summary>
            /// Handles a click on another row. With unsaved edits or pending attachments it asks to
            /// commit them, or else drops them, then selects the clicked entry.
            /// </summary>
            internal void OnEntrySelected(object? sender, EventArgs e)
            {
                int selected = EntryList.SelectedIndex;
                if (selected < 0 || selected >= VisibleIndices.Count) return;
                int entryIdx = VisibleIndices[selected];
                // Reselecting the current entry is ignored, which also stops the programmatic
                // SelectedIndex change further down from running this logic again.
                if (entryIdx == SelectedIndex) return;
                // The record is kept rather than its index or row, because a commit rebuilds and
                // re-sorts the list and can move or hide the clicked entry.
                var clicked = Entries[entryIdx];
                if (Dirty || PendingAttachments != null)
                {
                    if (MessageBoxes.Confirm(Strings.UnsavedChangesConfirm, Strings.UnsavedChangesContinue) == DialogResult.Yes)
                        CommitChanges();
                    else
                    {
                        Dirty = false; PendingAttachments = null;
                        SaveBlinkTimer.Stop();
                        SaveButton.BackColor = SaveBackColor; SaveButton.ForeColor = SaveForeColor;
                    }
                }
                // Finds the clicked entry's row again after a possible commit; if the search or
                // category no longer shows it, the method stops.
                selected = VisibleIndices.IndexOf(Entries.IndexOf(clicked));
                if (selected < 0) return;
                EntryList.SelectedIndex = selected;
                SelectEntry(VisibleIndices[selected]);
            }

            /// <summary>
            /// Filters on every keystroke and blinks the clear button while the search box has
            /// text.
            /// </summary>
            internal void OnSearchTextChanged(object? sender, EventArgs e)
            {
                SearchText = SearchBox.Text;
                RefreshList();
                if (!string.IsNullOrEmpty(SearchBox.Text))
                { if (!SearchBlinkTimer.Enabled) SearchBlinkTimer.Start(); }
                else { SearchBlinkTimer.Stop(); SearchClearButton.BackColor = SearchBackColor; SearchClearButton.ForeColor = SearchForeColor; }
            }

            internal void OnSearchKeyDown(object? sender, KeyEventArgs e)
            {
                // Suppressing the key stops the Enter keystroke from going on to the text box.
                if (e.KeyCode == Keys.Enter) { SearchText = SearchBox.Text; RefreshList(); e.SuppressKeyPress = true; }
            }

            internal void OnSearchClear(object? sender, EventArgs e) { SearchBox.Text = string.Empty; SearchText = string.Empty; RefreshList(); }

            /// <summary>
            /// Toggles every 400 ms; stops itself and restores the colours once the search text is
            /// gone.
            /// </summary>
            internal void OnSearchBlink(object? sender, EventArgs e)
            {
                if (string.IsNullOrEmpty(SearchBox.Text)) { SearchBlinkTimer.Stop(); SearchClearButton.BackColor = SearchBackColor; SearchClearButton.ForeColor = SearchForeColor; return; }
                BlinkState = !BlinkState;
                SearchClearButton.BackColor = BlinkState ? UiTheme.Accent : SearchBackColor;
                SearchClearButton.ForeColor = BlinkState ? UiTheme.Primary : SearchForeColor;
            }

            /// <summary>
            /// Does nothing on a locked category. If categories are marked for deletion, it removes
            /// them and all their entries, and in that case field edits aren't saved by this call.
            /// Otherwise it writes the fields and pending attachments into the selected entry,
            /// stamps the update time and saves.
            /// </summary>
            internal void CommitChanges()
            {
                if (CategoryLocked) return;
                if (MarkedForDeletion.Count > 0)
                {
                    // Copied before the set is cleared; one undo snapshot taken before the
                    // removals lets a single undo bring back all deleted categories at once.
                    var marked = MarkedForDeletion.ToList();
                    MarkedForDeletion.Clear();
                    DeleteUndoStack.Clear();
                    DeleteRedoStack.Clear();
                    PushUndo();
                    foreach (var category in marked)
                    {
                        Entries.RemoveAll(en => en.GetGroup() == category);
                        Categories.Remove(category);
                    }
                    // Keeps at least one category, so Categories[0] below is valid even after
                    // every category is deleted.
                    if (Categories.Count == 0) Categories.Add(Strings.Grupo001);
                    SaveVault();
                    CurrentCategory = Categories[0];
                    CategoryLocked = IsCategoryBeyondLimit(CurrentCategory);
                    RenderCategories();
                    RefreshList();
                    SetReadOnly(ReadOnly);
                    return;
                }
                if (SelectedIndex < 0 || SelectedIndex >= Entries.Count) return;
                PushUndo();
                var entry = Entries[SelectedIndex];
                entry.SetName(FieldBoxes[Strings.FieldEntryName].Text);
                entry.SetUser(FieldBoxes[Strings.FieldUser].Text);
                entry.SetPassword(FieldBoxes[Strings.FieldPassword].Text);
                entry.SetDescription(FieldBoxes[Strings.FieldDescription].Text);
                if (PendingAttachments != null)
                {
                    entry.SetAttachments(PendingAttachments);
                    PendingAttachments = null;
                }
                entry.SetUpdatedAt(DateTime.Now.ToString(Strings.TimestampFormat));
                SaveVault();
                InfoLabel.Text = Strings.InfoCreated + entry.GetCreatedAt() + Strings.InfoUpdated + entry.GetUpdatedAt();
                // The rename may change the sort position, so the list is reselected by the new
                // name, and SelectEntry reloads the saved values.
                RefreshList(entry.GetName());
                SavedValues = FieldBoxes.ToDictionary(kv => kv.Key, kv => kv.Value.Text);
                Dirty = false;
                SaveBlinkTimer.Stop();
                SaveButton.BackColor = SaveBackColor; SaveButton.ForeColor = SaveForeColor;
            }

            internal void OnCommitClick(object? sender, EventArgs e) => CommitChanges();

            /// <summary>
            /// Runs every 400 ms while there are unsaved field edits or marked categories, and
            /// stops and restores the colours as soon as there are neither.
            /// </summary>
            internal void OnSaveBlink(object? sender, EventArgs e)
            {
                bool hasMarked = MarkedForDeletion.Count > 0;
                if (!Dirty && !hasMarked)
                {
                    SaveBlinkTimer.Stop();
                    SaveButton.BackColor = SaveBackColor; SaveButton.ForeColor = SaveForeColor;
                    return;
                }
                SaveBlink = !SaveBlink;
                SaveButton.BackColor = SaveBlink ? UiTheme.Accent : SaveBackColor;
                SaveButton.ForeColor = SaveBlink ? UiTheme.Primary : SaveForeColor;
            }

            internal void OnFormKeyDown(object? sender, KeyEventArgs e)
            {
                // Ctrl+S and the image paste shortcut are both ignored while the vault is
                // read-only or the category is locked.
                if (ReadOnly | CategoryLocked) return;
                if (e.Control && e.KeyCode == Keys.S) { CommitChanges(); e.SuppressKeyPress = true; e.Handled = true; return; }
                if (e.Control && e.KeyCode == Keys.V && SelectedIndex >= 0)
                {
                    var focusedControl = Window.ActiveControl;
                    var inMulti = focusedControl == FieldBoxes.GetValueOrDefault(Strings.FieldDescription);
                    // Trace: with the focus in the user box (a TextBox, not the description) the
                    // inner test is true, so normal text paste happens. In the description box or
                    // on a non-text control, a clipboard image is attached and the key is
                    // swallowed.
                    if (!((focusedControl is TextBox || focusedControl is RichTextBox) && !inMulti) && Clipboard.ContainsImage())
                    {
                        AttachImageAction();
                        e.SuppressKeyPress = true; e.Handled = true;
                    }
                }
            }

            internal void OnCopyPassword(object? sender, EventArgs e)
            {
                var text = FieldBoxes[Strings.FieldPassword].Text;
                // Copies even while the password is masked; an empty password is skipped because
                // Clipboard.SetText rejects empty text.
                if (!string.IsNullOrEmpty(text)) Clipboard.SetText(text);
            }

            /// <summary>
            /// Unlike category deletion, this removes the entry and saves at once; PushUndo before
            /// the removal lets OnUndo restore it.
            /// </summary>
            internal void OnDeleteEntry(object? sender, EventArgs e)
            {
                if (SelectedIndex < 0) return;
                if (MessageBoxes.Confirm(Strings.DeleteEntryConfirm, Strings.DeleteEntryTitle) != DialogResult.Yes) return;
                PushUndo();
                Entries.RemoveAt(SelectedIndex);
                SelectedIndex = -1;
                SaveVault();
                ClearFields();
                RefreshList();
            }

            internal void OnUndo(object? sender, EventArgs e)
            {
                // Unmarking a category deletion is undone before any snapshot undo, and it changes
                // only MarkedForDeletion, not the file.
                if (DeleteUndoStack.Count > 0)
                {
                    var category = DeleteUndoStack.Pop();
                    MarkedForDeletion.Remove(category);
                    DeleteRedoStack.Push(category);
                    // Blinking continues while other categories are still marked or fields are
                    // dirty.
                    if (MarkedForDeletion.Count == 0 && !Dirty)
                    {
                        SaveBlinkTimer.Stop();
                        SaveButton.BackColor = SaveBackColor; SaveButton.ForeColor = SaveForeColor;
                    }
                    RenderCategories();
                    return;
                }
                if (UndoStack.Count == 0) return;
                // Remembers the selected name, because the restored lists are new objects and
                // indices may differ; RefreshList reselects by name.
                string? selectedName = SelectedIndex >= 0 && SelectedIndex < Entries.Count ? Entries[SelectedIndex].GetName() : null;
                RedoStack.Push(ProfileStore.Serialize(Entries, Categories));
                var (entries, categories) = ProfileStore.Deserialize(UndoStack.Pop());
                Entries = entries;
                Categories = categories;
                foreach (var g in Entries.Select(en => en.GetGroup()).Distinct())
                    if (!Categories.Contains(g)) Categories.Add(g);
                if (Categories.Count == 0) Categories.Add(Strings.Grupo001);
                // The undone state is written to disk at once, so undo isn't a pending change that
                // needs Save.
                SaveVault();
                // Falls back to the first category if the current one doesn't exist in the
                // restored snapshot.
                if (!Categories.Contains(CurrentCategory)) CurrentCategory = Categories[0];
                CategoryLocked = IsCategoryBeyondLimit(CurrentCategory);
                RenderCategories();
                RefreshList(selectedName);
                SetReadOnly(ReadOnly);
            }

            internal void OnRedo(object? sender, EventArgs e)
            {
                // Marking a category again takes priority over snapshot redo, mirroring OnUndo.
                if (DeleteRedoStack.Count > 0)
                {
                    var category = DeleteRedoStack.Pop();
                    MarkedForDeletion.Add(category);
                    DeleteUndoStack.Push(category);
                    if (!SaveBlinkTimer.Enabled) SaveBlinkTimer.Start();
                    RenderCategories();
                    return;
                }
                if (RedoStack.Count == 0) return;
                string? selectedName = SelectedIndex >= 0 && SelectedIndex < Entries.Count ? Entries[SelectedIndex].GetName() : null;
                UndoStack.Push(ProfileStore.Serialize(Entries, Categories));
                var (entries, categories) = ProfileStore.Deserialize(RedoStack.Pop());
                Entries = entries;
                Categories = categories;
                foreach (var g in Entries.Select(en => en.GetGroup()).Distinct())
                    if (!Categories.Contains(g)) Categories.Add(g);
                if (Categories.Count == 0) Categories.Add(Strings.Grupo001);
                SaveVault();
                if (!Categories.Contains(CurrentCategory)) CurrentCategory = Categories[0];
                CategoryLocked = IsCategoryBeyondLimit(CurrentCategory);
                RenderCategories();
                RefreshList(selectedName);
                SetReadOnly(ReadOnly);
            }

            internal void ResetActivity() => LastActivity = DateTime.Now;

            /// <summary>
            /// Every 10 seconds: a read-only window checks whether the file's lock is free, and if
            /// so it takes the lock, reloads the vault and becomes editable. Any window that has
            /// seen no input for 600 seconds closes with Reopen set.
            /// </summary>
            internal void OnIdleCheck(object? sender, EventArgs e)
            {
                if (ReadOnly)
                {
                    if (!FileLock.ReadLockOwner(FilePath).HasValue)
                    {
                        FileLock.AcquireLock(FilePath);
                        var (entries, categories) = ProfileStore.LoadProfile(FilePath, VaultKey);
                        Entries = entries;
                        Categories = categories;
                        foreach (var g in Entries.Select(en => en.GetGroup()).Distinct())
                            if (!Categories.Contains(g)) Categories.Add(g);
                        if (Categories.Count == 0) Categories.Add(Strings.Grupo001);
                        if (!Categories.Contains(CurrentCategory)) CurrentCategory = Categories[0];
                        // Undo snapshots describe the content from before the reload, so they are
                        // dropped rather than restored over the reloaded file.
                        UndoStack.Clear();
                        RedoStack.Clear();
                        CategoryLocked = IsCategoryBeyondLimit(CurrentCategory);
                        // SetReadOnly(false) runs before rendering, so ReadOnly is already false
                        // when RenderCategories decides whether tabs can be dragged.
                        SetReadOnly(false);
                        RenderCategories();
                        RefreshList();
                        MessageBoxes.Show(Strings.ReloadedMessage, Strings.ReloadedTitle);
                    }
                }
                if ((DateTime.Now - LastActivity).TotalSeconds >= 600)
                {
                    Reopen = true;
                    IdleTimer.Stop();
                    Window.Close();
                }
            }

            internal void OnFormClosing(object? sender, FormClosingEventArgs e)
            {
                IdleTimer.Stop();
                SaveBlinkTimer.Stop();
                SearchBlinkTimer.Stop();
                // The filter is registered application-wide; removing it stops ResetActivity calls
                // into this state after the window is gone.
                Application.RemoveMessageFilter(IdleFilter);
            }

            internal void OnAddCategory(object? sender, EventArgs e)
            {
                // Adding is refused once Categories.Count reaches the license limit. Example: with
                // MaxDevices 3 and three categories, a fourth is refused.
                int limit = License?.MaxDevices ?? 999999;
                if (Categories.Count >= limit)
                {
                    MessageBoxes.Show(Strings.MaxSetsReached, Strings.MaxSetsTitle);
                    return;
                }
                string? name = InputPrompt.Prompt(Strings.DefaultNewSet, Strings.CreateGroupTitle);
                if (!string.IsNullOrWhiteSpace(name))
                {
                    // An existing name isn't added twice; the window just switches to it.
                    if (!Categories.Contains(name)) Categories.Add(name);
                    CurrentCategory = name;
                    SaveVault();
                    RenderCategories();
                    RefreshList();
                }
            }

            /// <summary>
            /// Renames the current category on every entry in it and in its slot in Categories,
            /// keeping the tab's position. One PushUndo before the change makes it undoable as a
            /// whole.
            /// </summary>
            internal void OnRenameCategory(object? sender, EventArgs e)
            {
                if (string.IsNullOrEmpty(CurrentCategory)) return;
                string? newName = InputPrompt.Prompt(Strings.RenameGroupDefault, Strings.RenameGroupTitle);
                if (string.IsNullOrWhiteSpace(newName) || newName == CurrentCategory) return;
                PushUndo();
                foreach (var entry in Entries.Where(MatchesCurrentCategory))
                    entry.SetGroup(newName);
                int i = Categories.IndexOf(CurrentCategory);
                if (i >= 0) Categories[i] = newName; else Categories.Add(newName);
                CurrentCategory = newName;
                SaveVault();
                RenderCategories();
                RefreshList();
            }

            internal bool MatchesCurrentCategory(BackupRecord entry) => entry.GetGroup() == CurrentCategory;

            /// <summary>
            /// Only marks the category: nothing is removed until CommitChanges, and OnUndo can
            /// unmark it. A new mark clears DeleteRedoStack, as PushUndo does for snapshots.
            /// </summary>
            internal void OnDeleteCategory(object? sender, EventArgs e)
            {
                if (string.IsNullOrEmpty(CurrentCategory)) return;
                if (MarkedForDeletion.Contains(CurrentCategory))
                {
                    MessageBoxes.Show(Strings.GroupMarkedPrefix + CurrentCategory + Strings.GroupMarkedSuffix, Strings.DeleteSetTitle);
                    return;
                }
                int count = Entries.Count(MatchesCurrentCategory);
                // The confirmation text names the category and, if it isn't empty, how many
                // entries will be removed with it.
                string msg = count <= 0
                    ? Strings.DeleteGroupPrefix + CurrentCategory + Strings.DeleteGroupEmptySuffix
                    : Strings.DeleteGroupPrefix + CurrentCategory + Strings.DeleteGroupCountMiddle + count + Strings.DeleteGroupCountSuffix;
                if (MessageBoxes.Confirm(msg, Strings.DeleteSetConfirmTitle) != DialogResult.Yes) return;
                MarkedForDeletion.Add(CurrentCategory);
                DeleteUndoStack.Push(CurrentCategory);
                DeleteRedoStack.Clear();
                if (!SaveBlinkTimer.Enabled) SaveBlinkTimer.Start();
                RenderCategories();
            }

            /// <summary>
            /// block covers both a read-only vault and a locked category. Adding categories,
            /// changing the password and relocating depend only on read-only, so they stay
            /// available on a locked tab.
            /// </summary>
            internal void SetReadOnly(bool readOnly)
            {
                ReadOnly = readOnly;
                bool block = readOnly | CategoryLocked;
                Window.Text = readOnly ? Strings.VaultTitleBlocked : Strings.AppTitle;
                // A read-only notice takes priority over a locked one in the status bar.
                StatusLabel.Text = readOnly ? Strings.ReadOnlyPrefix + StatusText : CategoryLocked ? Strings.LockedPrefix + StatusText : StatusText;
                foreach (var box in FieldBoxes.Values)
                    box.ReadOnly = block;
                AddEntryButton.Enabled = !block;
                SaveButton.Enabled = !block;
                DeleteEntryButton.Enabled = !block;
                UndoButton.Enabled = !block;
                RedoButton.Enabled = !block;
                AddCategoryButton.Enabled = !readOnly;
                RenameCategoryButton.Enabled = !block;
                DeleteCategoryButton.Enabled = !block;
                ChangePasswordButton.Enabled = !readOnly;
                RelocateButton.Enabled = !readOnly;
                AttachFileButton.Enabled = !block;
                PasteImageButton.Enabled = !block;
            }

            /// <summary>
            /// Runs once the window is visible: computes the lock, draws the tabs and list, starts
            /// idle tracking, parks focus on the hidden panel and applies the read-only state. A
            /// writable vault also makes a backup when RegistrySettings says one is due.
            /// </summary>
            internal void OnShown(object? sender, EventArgs e)
            {
                CategoryLocked = IsCategoryBeyondLimit(CurrentCategory);
                RenderCategories();
                RefreshList();
                IdleTimer.Start();
                Window.ActiveControl = FocusPanel;
                SetReadOnly(ReadOnly);
                if (!ReadOnly && RegistrySettings.IsBackupDue())
                    RegistrySettings.CreateBackup(FilePath);
            }
        }

        private sealed class SetPasswordDialog
        {
            public TextBox NewPasswordBox = null!;
            public Label MessageLabel = null!;
            public TextBox ConfirmPasswordBox = null!;
            public TextBox PasswordBox = null!;
            public Button OkButton = null!;
            public Form Form = null!;
            public VaultState Owner = null!;

            /// <summary>
            /// Requires a new password of at least 8 characters and a matching confirmation. It
            /// checks the current password by decrypting the file with a key derived from the
            /// file's salt, then saves the vault under a fresh random 16-byte salt and the new key,
            /// and closes both windows with Reopen set.
            /// </summary>
            internal void OnOkClick(object? sender, EventArgs e)
            {
                if (NewPasswordBox.Text.Length < 8) { MessageLabel.Text = Strings.ErrorMaster1; return; }
                if (NewPasswordBox.Text != ConfirmPasswordBox.Text) { MessageLabel.Text = Strings.ErrorMaster2; return; }
                var oldSalt = ProfileStore.ReadSalt(Owner.FilePath) ?? LegacySalt;
                var oldKey = ProfileStore.DeriveKey(PasswordBox.Text, oldSalt);
                try
                {
                    var content = File.ReadAllText(Owner.FilePath, Encoding.UTF8).Trim();
                    // An empty or whitespace-only file has nothing to decrypt and is accepted;
                    // otherwise a null Decrypt result or any exception, including a failed file
                    // read, is reported as a wrong current password.
                    if ((string.IsNullOrEmpty(content) ? Strings.EmptyVaultMarker : ProfileStore.Decrypt(content, oldKey)) == null)
                    { MessageLabel.Text = Strings.ErrorMasterOld; return; }
                }
                catch { MessageLabel.Text = Strings.ErrorMasterOld; return; }
                // A new salt is drawn for every password change, so the new key doesn't reuse the
                // old salt.
                var newSalt = new byte[16]; RandomNumberGenerator.Fill(newSalt);
                var newKey = ProfileStore.DeriveKey(NewPasswordBox.Text, newSalt);
                ProfileStore.SaveProfile(Owner.FilePath, newKey, newSalt, Owner.Entries, Owner.Categories);
                // VaultKey is updated after the save, so any later SaveVault call in this window
                // writes with the new key.
                Owner.VaultKey = newKey;
                MessageLabel.ForeColor = Color.FromArgb(26, 122, 46);
                MessageLabel.Text = Strings.VaultChangedOk;
                OkButton.Enabled = false;
                Form.Close();
                Owner.Reopen = true;
                Owner.IdleTimer.Stop();
                Owner.Window.Close();
            }

            internal void OnCancelClick(object? sender, EventArgs e) => Form.Close();

            internal void OnShown(object? sender, EventArgs e) => PasswordBox.Focus();
        }

        private sealed class PasswordRevealState
        {
            public TextBox PasswordBox = null!;
            public Button RevealButton = null!;

            /// <summary>
            /// '\0' means no masking character, so the text shows in plain form; each click flips
            /// between that and '●' and sets the caption to match.
            /// </summary>
            internal void OnToggleReveal(object? sender, EventArgs e)
            {
                PasswordBox.PasswordChar = PasswordBox.PasswordChar == '\0' ? '●' : '\0';
                RevealButton.Text = PasswordBox.PasswordChar == '\0' ? Strings.Hide : Strings.Show;
            }
        }

        private sealed class ImageItem
        {
            public string ImageData = "";
            public Image Image = null!;
            public VaultState Owner = null!;

            /// <summary>
            /// Right-click removes this image after confirmation, unless the vault is read-only or
            /// the category is locked. Left-click opens the image in the shell's default viewer
            /// through a temporary PNG that is deleted later.
            /// </summary>
            internal void OnImageMouseClick(object? sender, MouseEventArgs e)
            {
                if ((Owner.ReadOnly || Owner.CategoryLocked) && e.Button == MouseButtons.Right) return;
                if (!Owner.ReadOnly && !Owner.CategoryLocked && e.Button == MouseButtons.Right)
                {
                    if (MessageBoxes.Confirm(Strings.RemoveImageConfirm, Strings.RemoveImageTitle) != DialogResult.Yes) return;
                    // SelectedIndex is valid here, because the strip is only built when
                    // ShowAttachments found a selected entry.
                    var list = ImageBase64Codec.SplitPipeList(Owner.PendingAttachments ?? Owner.Entries[Owner.SelectedIndex].GetAttachments());
                    // Removes the first item equal to this base64 string, so of two identical
                    // images only one goes.
                    list.Remove(ImageData);
                    Owner.PendingAttachments = ImageBase64Codec.JoinPipeList(list);
                    bool sameAsSaved = Owner.PendingAttachments == (Owner.SelectedIndex >= 0 && Owner.SelectedIndex < Owner.Entries.Count ? Owner.Entries[Owner.SelectedIndex].GetAttachments() : string.Empty);
                    bool fieldsUnchanged = !Owner.FieldBoxes.Any(Owner.IsFieldModified);
                    // If removing the image restores the stored list and no field is edited, the
                    // change is dropped, so removing a just-added image clears the pending state.
                    if (sameAsSaved && fieldsUnchanged)
                    {
                        Owner.PendingAttachments = null;
                        Owner.Dirty = false;
                        Owner.SaveBlinkTimer.Stop();
                        Owner.SaveButton.BackColor = Owner.SaveBackColor;
                        Owner.SaveButton.ForeColor = Owner.SaveForeColor;
                    }
                    else
                    {
                        Owner.Dirty = true;
                        if (!Owner.SaveBlinkTimer.Enabled) Owner.SaveBlinkTimer.Start();
                    }
                    Owner.ReloadDetails();
                    return;
                }
                if (e.Button == MouseButtons.Left)
                {
                    var cleaner = new TempFileCleaner();
                    // A GUID in the file name keeps each opened image in a separate temporary
                    // file.
                    cleaner.FilePath = Path.Combine(Path.GetTempPath(), Strings.TempImagePrefix + Guid.NewGuid().ToString(Strings.GuidFormat) + Strings.PngExtension);
                    Image.Save(cleaner.FilePath, ImageFormat.Png);
                    Process.Start(new ProcessStartInfo(cleaner.FilePath) { UseShellExecute = true });
                    // Cleanup runs on a thread-pool thread, so its waiting doesn't block the UI.
                    Task.Run(cleaner.DeleteWhenFree);
                }
            }
        }

        private sealed class TempFileCleaner
        {
            public string FilePath = "";

            /// <summary>
            /// Waits 3 seconds for the viewer to start, then retries once a second until the file
            /// can be opened with no sharing, which means no other process holds it, and deletes
            /// it. Any error outside the retry loop is swallowed.
            /// </summary>
            internal void DeleteWhenFree()
            {
                try
                {
                    System.Threading.Thread.Sleep(3000);
                    while (true)
                    {
                        try
                        {
                            using (var stream = File.Open(FilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                            {
                                stream.Close();
                                break;
                            }
                        }
                        catch
                        {
                            System.Threading.Thread.Sleep(1000);
                        }
                    }
                    File.Delete(FilePath);
                }
                catch { }
            }
        }

        /// <summary>
        /// One instance per category tab; it turns a left-button press followed by a move of more
        /// than 6 pixels into a drag carrying the tab's category name.
        /// </summary>
        private sealed class DragReorderHandler
        {
            public bool DragEnabled;
            public Point DragStart;

            internal void OnMouseDownRecord(object? sender, MouseEventArgs e)
            {
                if (!DragEnabled) return;
                if (e.Button == MouseButtons.Left) DragStart = e.Location;
            }

            internal void OnMouseMoveDrag(object? sender, MouseEventArgs e)
            {
                if (!DragEnabled) return;
                // Point.Empty means no press is recorded, so movement without a fresh left press
                // starts no drag.
                if (e.Button != MouseButtons.Left || DragStart == Point.Empty) return;
                if (Math.Abs(e.X - DragStart.X) > 6 || Math.Abs(e.Y - DragStart.Y) > 6)
                {
                    // Cleared before DoDragDrop, which blocks until the drop ends, so one press
                    // starts only one drag.
                    DragStart = Point.Empty;
                    var btn = (Button)sender!;
                    btn.DoDragDrop(btn.Tag!, DragDropEffects.Move);
                }
            }
        }

        private sealed class AddEntryDialog
        {
            public Dictionary<string, TextBox> FieldBoxes = null!;
            public Label ErrorLabel = null!;
            public Form Form = null!;
            public VaultState Owner = null!;

            /// <summary>
            /// Requires a non-blank trimmed name. It adds the new record at the front of Entries in
            /// the current category with equal created and updated times, saves, and selects it by
            /// name in the refreshed list.
            /// </summary>
            internal void OnSaveClick(object? sender, EventArgs e)
            {
                var name = FieldBoxes[Strings.FieldEntryName].Text.Trim();
                if (string.IsNullOrWhiteSpace(name)) { ErrorLabel.Text = Strings.ErrorName1; return; }
                Owner.PushUndo();
                var t = DateTime.Now.ToString(Strings.TimestampFormat);
                int pos = 0;
                var item = new BackupRecord();
                item.SetName(name);
                item.SetUser(FieldBoxes[Strings.FieldUser].Text);
                item.SetPassword(FieldBoxes[Strings.FieldPassword].Text);
                item.SetDescription(FieldBoxes[Strings.FieldDescription].Text);
                item.SetGroup(Owner.CurrentCategory);
                item.SetCreatedAt(t);
                item.SetUpdatedAt(t);
                Owner.Entries.Insert(pos, item);
                // Inserting at index 0 shifts every existing entry up by one, so a selected index
                // of 3 becomes 4 and still points at the same record.
                if (Owner.SelectedIndex >= pos) Owner.SelectedIndex++;
                Owner.SaveVault();
                Form.Close();
                // The form is closed before the refresh, and RefreshList selects the new entry by
                // its trimmed name; with equal names the last sorted match is chosen.
                Owner.RefreshList(name);
            }

            internal void OnCancelClick(object? sender, EventArgs e) => Form.Close();

            internal void OnShown(object? sender, EventArgs e) => FieldBoxes[Strings.FieldEntryName].Focus();
        }
    }
}
