/*
 * Each test writes a vault, opens it on the free plan and checks what reached the file afterwards.
 * A step such as (Fields[1].Text = "a2") != "" makes the edit and always passes, because the
 * assigned text is never empty.
 */
using App.Dialogs;
using static App.Dialogs.Strings;

namespace MiriLia.Tests;

// One test a job of the main window, through VaultLauncher.Show and the dialogs it opens.
public class WindowTests : VaultTest
{
    [Fact]
    public void AddEntry_RefusesAnEmptyNameThenSavesTheEntry_UnsavedEditsGoToTheirOwnEntry()
    {
        Write(Entry("Alfa", user: "a1"));
        Show(false, 60, Ready, () => (Fields[1].Text = "a2") != "", Click(AddEntry), Ui.Answer(AddEntryTitle, AddEntrySave),
            () => Ui.Shows(Ui.Dialog(AddEntryTitle), ErrorName1),
            () =>
            {
                // Top to bottom, the boxes are the new entry's name, user and password.
                var boxes = Ui.All<TextBox>(Ui.Dialog(AddEntryTitle)!).OrderBy(t => t.Top).ToArray();
                boxes[0].Text = "Banco"; boxes[1].Text = "ana"; boxes[2].Text = "s3creta";
                return Ui.Answer(AddEntryTitle, AddEntrySave)();
            },
            Ui.Answer(UnsavedChangesContinue, Yes), () => Names.SequenceEqual(new[] { "Alfa", "Banco" }), Ui.CloseVault);

        var entries = Read().entries;
        // The new entry is stored first with the default group. The pending user edit lands on
        // Alfa, not on the new entry.
        Assert.Equal(new[] { "Banco", "ana", "s3creta", Grupo001, "Alfa", "a2" },
                     new[] { entries[0].GetName(), entries[0].GetUser(), entries[0].GetPassword(), entries[0].GetGroup(),
                             entries[1].GetName(), entries[1].GetUser() });
    }

    [Fact]
    public void EditEntry_SaveButtonBlinksAndSaves_SwitchingAsksToSave()
    {
        Write(Entry("Alfa", user: "a1"), Entry("Beta", user: "b1"));
        // The save button turns UiTheme.Accent once an edit is pending. Changing the row goes
        // through Ui.Do because it opens the unsaved-changes dialog.
        Show(false, 60, Ready, () => (Fields[1].Text = "a2") != "",
            () => Button(SaveChanges).BackColor == UiTheme.Accent, Click(SaveChanges),
            () => Read().entries.Any(e => e.GetUser() == "a2"),
            () => (Fields[1].Text = "a3") != "", Ui.Do(() => Ui.All<ListBox>(Window).First().SelectedIndex = 1),
            Ui.Answer(UnsavedChangesContinue, Yes), Ui.CloseVault);

        Assert.Equal(new[] { "a3", "b1" }, Read().entries.OrderBy(e => e.GetName()).Select(e => e.GetUser()));
    }

    [Fact]
    public void DeleteEntry_AsksThenRemovesIt_UndoBringsItBack_RedoDeletesItAgain()
    {
        Write(Entry("Alfa"), Entry("Beta"));
        // Deleting saves at once, and undo rewrites the file too, as SavedNames shows after each
        // step.
        Show(false, 60, Ready, Click(DeleteEntry), Ui.Answer(DeleteEntryTitle, Yes),
            () => SavedNames.SequenceEqual(new[] { "Beta" }) && Names.Length == 1, Click(Undo),
            () => SavedNames.Length == 2 && Names.Length == 2, Click(Redo),
            () => Names.Length == 1, Ui.CloseVault);

        Assert.Equal(new[] { "Beta" }, SavedNames);
    }

    [Fact]
    public void Search_MatchesNameUserAndDescription_ClearShowsAll()
    {
        Write(Entry("Banco Norte"), Entry("Correo", user: "banco@mail"), Entry("Tienda", description: "pago con BANCO"), Entry("Cine"));
        TextBox search() => Ui.All<TextBox>(Button(SearchClear).Parent).First();
        // "banco" matches the name, the user and the description regardless of case. Only Cine is
        // left out.
        Show(false, 60, Ready, () => (search().Text = "banco") != "",
            () => Names.SequenceEqual(new[] { "Banco Norte", "Correo", "Tienda" }), Click(SearchClear),
            () => Names.Length == 4 && search().Text == "", Ui.CloseVault);
    }

    [Fact]
    public void Groups_FreePlanAddsNoSecondGroup_RenameRenamesGroupAndEntries()
    {
        Write(Entry("Alfa"));
        // On the free plan, adding a group only shows the MaxSetsTitle dialog. Renaming then
        // changes the one group and its entry.
        Show(false, 60, Ready, Click(AddCategory), Ui.Answer(MaxSetsTitle, Accept),
            Click(RenameCategory), Ui.Answer(RenameGroupDefault, Accept, "Personal"),
            () => Groups.Single().Text == "Personal", Ui.CloseVault);

        var (entries, groups) = Read();
        Assert.Equal(new[] { "Personal", "Personal" }, new[] { groups.Single(), entries.Single().GetGroup() });
    }

    [Fact]
    public void Groups_DeletionIsMarkedUndoableAndDoneOnSave()
    {
        WriteGroups(new[] { "Grupo 001", "Trabajo" }, Entry("Alfa"), Entry("Beta", group: "Trabajo"));
        // Deleting only strikes the button through, and the file keeps two groups until
        // SaveChanges. Saving removes the group and its entry Alfa.
        Show(false, 60, Ready, Click(DeleteCategory), Ui.Answer(DeleteSetConfirmTitle, Yes),
            () => Groups[0].Font.Strikeout, Click(Undo),
            () => !Groups[0].Font.Strikeout, Click(Redo),
            () => Groups[0].Font.Strikeout && Read().groups.Count == 2, Click(SaveChanges),
            () => Groups.Length == 1, Ui.CloseVault);

        var (entries, groups) = Read();
        Assert.Equal(new[] { "Trabajo", "Beta" }, new[] { groups.Single(), entries.Single().GetName() });
    }

    [Fact]
    public void Groups_PastTheFreePlanOpenLocked_ScrollWhenTheyOverflow_NoDrag()
    {
        var names = Enumerable.Range(1, 10).Select(i => "Grupo " + i).ToArray();
        WriteGroups(names, Entry("Alfa", group: names[0]), Entry("Beta", group: names[1]));
        Button arrow(string text) => Ui.Find<Button>(Window, text);
        // With ten groups, the right arrow shows, the left stays hidden, and no group accepts
        // drops. The second group's entry shows but stays locked.
        Show(false, 60, Ready, () => arrow(NavRight).Visible && !arrow(NavLeft).Visible && Groups.All(g => !g.AllowDrop),
            Ui.Do(() => Groups[1].PerformClick()),
            () => Names.SequenceEqual(new[] { "Beta" }) && Status.Text.StartsWith(LockedPrefix) && !Button(AddEntry).Enabled && Fields[0].ReadOnly,
            Ui.Do(() => arrow(NavRight).PerformClick()), () => arrow(NavLeft).Visible, Ui.CloseVault);
    }

    [Fact]
    public void Password_ShowHideAndCopyToClipboard()
    {
        Write(Entry("Alfa", password: "pw-123"));
        // The password box starts masked. Show and Hide toggle it, and CopyPassword puts pw-123 on
        // the clipboard.
        Show(false, 60, Ready, () => Fields[2].PasswordChar != '\0', Click(Strings.Show),
            () => Fields[2].PasswordChar == '\0', Click(Hide),
            () => Fields[2].PasswordChar != '\0', Click(CopyPassword),
            () => Clipboard.GetText() == "pw-123", Ui.CloseVault);
    }

    // Mono hands no image back from the clipboard, so pasting is tried with none there.
    [Fact]
    public void Attachments_AttachFiles_PasteWithoutImage_RightClickRemoves()
    {
        Write(Entry("Alfa"));
        // Each picture is width × 4 pixels and is named by its width, so 7 and 3 tell the two
        // apart.
        string png(int width) { using var bitmap = new Bitmap(width, 4); bitmap.Save(Folder + "/" + width); return Folder + "/" + width; }
        PictureBox[] pictures() => Ui.All<PictureBox>(Window).ToArray();
        List<string> saved() => ImageBase64Codec.SplitPipeList(Read().entries[0].GetAttachments());
        Clipboard.Clear();

        Show(false, 60, Ready, Click(AttachFile), Ui.PickFile(png(7)),
            () => pictures().Length == 1, Click(AttachFile), Ui.PickFile(png(3)),
            () => pictures().Length == 2, Click(SaveChanges),
            () => saved().Count == 2, Click(PasteImage),
            () => Ui.Shows(Ui.Dialog(AppTitle), NoImageInClipboard) && Ui.Answer(AppTitle, Accept)(),
            Ui.Do(() => Ui.Raise(pictures()[0], "OnMouseClick", new MouseEventArgs(MouseButtons.Right, 1, 2, 2, 0))),
            Ui.Answer(RemoveImageTitle, Yes), () => pictures().Length == 1, Click(SaveChanges),
            () => saved().Count == 1, Ui.CloseVault);

        // Width 3 remaining shows that the right-clicked first picture, the 7-wide one, was
        // removed.
        Assert.Equal(3, ImageBase64Codec.Base64ToImage(saved()[0])!.Width);
    }

    [Fact]
    public void Backups_AutomaticBackupWhenDue_SettingsReadOnlyOnFreePlan()
    {
        Write(Entry("Alfa"));
        RegistrySettings.SetBackupEnabled(true);
        RegistrySettings.SetBackupPath(Folder);
        // Backups are enabled for an existing folder with no last time, so a copy is made by the
        // time the window closes. The settings dialog shows BQ() with its Bp() button disabled.
        Show(false, 60, Ready, Click(Backup),
            () => Ui.Shows(Ui.Dialog(Bj()), BQ()) && !Ui.Find<Button>(Ui.Dialog(Bj())!, Bp()).Enabled,
            Ui.Answer(Bj(), Cancel), () => Ui.Dialog(Bj()) == null, Ui.CloseVault);

        // Exactly one BJ() file in Folder equals the vault, and no backup is due afterwards.
        Assert.Equal(File.ReadAllText(VaultPath), File.ReadAllText(Directory.GetFiles(Folder, BJ()).Single()));
        Assert.False(RegistrySettings.IsBackupDue());
    }

    [Fact]
    public void LicenceDialog_ShowsThePlanAndThreeLinks()
    {
        Write();
        // OnClick is raised through reflection on the first CircleIcon. The Ci() dialog must show
        // CJ() + Ch() and three links.
        Show(false, 60, Ready, Ui.Do(() => Ui.Raise(Ui.All<CircleIcon>(Window).First(), "OnClick", EventArgs.Empty)),
            () => Ui.Shows(Ui.Dialog(Ci()), CJ() + Ch()) && Ui.All<LinkLabel>(Ui.Dialog(Ci())!).Count() == 3,
            Ui.Answer(Ci(), i()), () => Ui.Dialog(Ci()) == null, Ui.CloseVault);
    }

    [Fact]
    public void Unlock_KeyRefusedByTheLicenceServer_StaysOnTheFreePlan()
    {
        Write();
        using var server = LicenceServer.Start();
        // The stub refuses the key and an() appears on the dialog. After Cancel the status still
        // reads FreeDaysSimple.
        var result = Show(false, 60, Ready, Click(Unlock), Ui.Answer(AppName, Accept, "ABCD-1234"),
            () => Ui.Shows(Ui.Dialog(AppName), an()), Ui.Answer(AppName, Cancel),
            () => Ui.Dialog(AppName) == null && Status.Text == FreeDaysSimple, Ui.CloseVault);

        // A refused key neither reopens the vault nor saves a licence.
        Assert.False(result.Reopen);
        Assert.Null(LicenseService.LoadSavedLicense());
    }

    [Fact]
    public void IdleLock_ClosesTheWindowAfterTenMinutesForThePasswordAgain()
    {
        Write();
        var started = DateTime.Now;

        // Only Ready is driven. The window closes itself 600 to 660 seconds later with Reopen set,
        // inside Run's 660-second limit.
        Assert.True(Show(false, 660, Ready).Reopen);
        Assert.InRange((DateTime.Now - started).TotalSeconds, 600, 660);
    }

    [Fact]
    public void ReadOnly_NothingEditableWhileLocked_ReloadsEditableWhenTheLockFrees()
    {
        Write(Entry("Alfa"));
        FileLock.AcquireLock(VaultPath);
        // The test's own lock makes everything read-only: the blocked title, no adding, a
        // read-only first field and the ReadOnlyPrefix status.
        var result = Show(true, 60, Ready,
            () => Window.Text == VaultTitleBlocked && !Button(AddEntry).Enabled && Fields[0].ReadOnly && Status.Text.StartsWith(ReadOnlyPrefix),
            () => { FileLock.ReleaseLock(VaultPath); return true; }, Ui.Answer(ReloadedTitle, Accept),
            () => Window.Text == AppTitle && Button(AddEntry).Enabled && !Fields[0].ReadOnly, Ui.CloseVault);

        // Once the lock frees, the window reloads editable and reports ReadOnly false. It still
        // holds its own lock after closing, because Show does not release it.
        Assert.False(result.ReadOnly);
        Assert.NotNull(FileLock.ReadLockOwner(VaultPath));
    }
}
