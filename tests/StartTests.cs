/*
 * Runs Program.Main end to end through Ui.Run, answering each dialog in turn. It then checks the
 * vault file, the registry value, the recent list and the file at VaultPath + BB().
 */
using App.Dialogs;
using static App.Dialogs.Strings;

namespace MiriLia.Tests;

// The start (Program.Main), and the jobs that reopen the vault through it.
public class StartTests : VaultTest
{
    /// <summary>
    /// Reads the salt stored in the vault, because a vault created by Main gets a random salt
    /// instead of VaultTest's fixed one.
    /// </summary>
    byte[] KeyFor(string password) => ProfileStore.DeriveKey(password, ProfileStore.ReadSalt(VaultPath)!);

    [Fact]
    public void FirstStart_FilePickerNamesANewVault_CreatedWithTheMasterPassword()
    {
        // The registry and recent list start empty, so Main reaches the picker. The steps choose
        // VaultPath, confirm the dialog that shows it, and set the master password.
        Ui.Run(Program.Main, Ui.Answer(bG(), bi()), Ui.PickFile(VaultPath),
            () => Ui.Shows(Ui.Dialog(bG()), VaultPath) && Ui.Answer(bG(), bK())(),
            Ui.Password(Password), Ready, Ui.CloseVault);

        // The new vault holds only the default group, and no VaultPath + BB() file remains after
        // closing.
        Assert.Equal(Grupo001, ProfileStore.LoadProfile(VaultPath, KeyFor(Password)).Item2.Single());
        Assert.Equal(VaultPath, RegistryStore.ReadValue(AppName));
        Assert.Equal(VaultPath, RecentDatabases.LoadRecent()[0]);
        Assert.False(File.Exists(VaultPath + BB()));
    }

    [Fact]
    public void FirstStart_NoFileChosen_TheProgramEnds()
    {
        // Answering bK() on the first dialog leaves the path empty, so Main returns before writing
        // the registry.
        Ui.Run(Program.Main, Ui.Answer(bG(), bK()));

        Assert.Equal("", RegistryStore.ReadValue(AppName));
    }

    [Fact]
    public void Start_OpensTheNewestRecentVault_AWrongPasswordIsRefusedAndAskedAgain()
    {
        Write(Entry("Alfa"));
        RecentDatabases.AddRecent(VaultPath);
        string before = File.ReadAllText(VaultPath);
        // With the registry empty, Main opens the recent entry. The wrong password shows
        // WrongPassword and the prompt comes back, where Cancel ends Main.
        Ui.Run(Program.Main, Ui.Password("equivocada"),
            () => Ui.Shows(Ui.Dialog(AppTitle), WrongPassword) && Ui.Answer(AppTitle, Accept)(),
            Ui.Answer(MasterPasswordTitle, Cancel));

        // A failed try leaves the file untouched, yet the path was stored before the password was
        // asked.
        Assert.Equal(before, File.ReadAllText(VaultPath));
        Assert.Equal(VaultPath, RegistryStore.ReadValue(AppName));
    }

    [Fact]
    public void Start_AVaultLockedByAnotherHolder_OpensReadOnlyAndKeepsTheirLock()
    {
        Write(Entry("Alfa"));
        RegistryStore.WriteValue(AppName, VaultPath);
        // The test's own lock counts as a holder, so the warning names this machine and the vault
        // opens read-only.
        FileLock.AcquireLock(VaultPath);
        Ui.Run(Program.Main, Ui.Password(Password),
            () => Ui.Dialog(VaultTitleBlocked) is Form form
                  && Ui.All<Label>(form).Any(l => l.Text.StartsWith(LockedByPrefix + Environment.MachineName + LockedBySince)),
            Ui.Answer(VaultTitleBlocked, Accept),
            Ready, () => Window.Text == VaultTitleBlocked && !Button(AddEntry).Enabled, Ui.CloseVault);

        // The window closed while still read-only, so Main left the lock in place.
        Assert.True(File.Exists(VaultPath + BB()));
    }

    [Fact]
    public void Start_WithoutAValidLicence_OpensOnTheFreePlan_LockedUntilClosed()
    {
        Write(Entry("Alfa"));
        RegistryStore.WriteValue(AppName, VaultPath);
        // No licence is saved, so the free key applies. VaultPath + BB() exists while the window
        // is open and is gone after closing.
        Ui.Run(Program.Main, Ui.Password(Password), Ready,
            () => Status.Text == FreeDaysSimple && Names.Single() == "Alfa" && File.Exists(VaultPath + BB()), Ui.CloseVault);

        Assert.False(File.Exists(VaultPath + BB()));
    }

    [Fact]
    public void ChangePassword_ChecksTheRules_ReencryptsAndReopensWithTheNewPassword()
    {
        Write(Entry("Alfa"));
        RegistryStore.WriteValue(AppName, VaultPath);
        // Each step first waits for the error left by the previous attempt. The five-letter
        // "corta" brings ErrorMaster1, a mismatched confirmation ErrorMaster2, and a wrong current
        // password ErrorMasterOld. The fourth attempt is accepted and Main asks for the new
        // password.
        Func<bool> type(string current, string next, string confirm, string? error = null) => () =>
        {
            if (Ui.Dialog(ChangePasswordTitle) is not Form form) return false;
            var boxes = Ui.All<TextBox>(form).OrderBy(t => t.Top).ToArray();
            if (!Ui.Shows(form, error ?? "")) return false;
            boxes[0].Text = current; boxes[1].Text = next; boxes[2].Text = confirm;
            Ui.Click(Ui.Find<Button>(form, Accept));
            return true;
        };
        Ui.Run(Program.Main, Ui.Password(Password), Ready, Click(Strings.ChangePassword),
            type(Password, "corta", "corta"), type(Password, "nueva-clave", "otra-clave", ErrorMaster1),
            type("equivocada", "nueva-clave", "nueva-clave", ErrorMaster2), type(Password, "nueva-clave", "nueva-clave", ErrorMasterOld),
            Ui.Password("nueva-clave"), Ready, () => Names.Single() == "Alfa", Ui.CloseVault);

        // The re-encrypted file no longer opens with the old key but loads with the new one.
        Assert.Null(ProfileStore.Decrypt(File.ReadAllText(VaultPath), KeyFor(Password)));
        Assert.Equal("Alfa", ProfileStore.LoadProfile(VaultPath, KeyFor("nueva-clave")).Item1.Single().GetName());
    }

    [Fact]
    public void Relocate_MovesTheVault_StoresTheNewPathAndReopensFromThere()
    {
        Write(Entry("Alfa"));
        RegistryStore.WriteValue(AppName, VaultPath);
        string moved = Folder + "/movida.mlv";
        Ui.Run(Program.Main, Ui.Password(Password), Ready, Click(RelocateVault), Ui.Answer(bG(), bJ()), Ui.PickFile(moved),
            () => Ui.Shows(Ui.Dialog(bG()), moved) && Ui.Answer(bG(), bK())(),
            Ui.Password(Password), Ready, () => Names.Single() == "Alfa", Ui.CloseVault);

        Assert.False(File.Exists(VaultPath) || File.Exists(VaultPath + BB()));
        Assert.Equal(moved, RegistryStore.ReadValue(AppName));
        Assert.Equal(moved, RecentDatabases.LoadRecent()[0]);
        // Key still opens the moved file, so the move kept the salt that VaultTest wrote.
        Assert.Equal("Alfa", ProfileStore.LoadProfile(moved, Key).Item1.Single().GetName());
    }
}
