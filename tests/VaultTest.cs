/*
 * Gives each test helpers to write and read the vault at VaultPath with one fixed key, to open the
 * main window on it, and to find its controls. Tests run one at a time because they share the
 * registry and the clipboard.
 */
using App.Dialogs;
using Microsoft.Win32;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MiriLia.Tests;

// A temp folder for the vault; the program's registry keys are removed before and after.
public abstract class VaultTest : IDisposable
{
    protected const string Password = "clave-de-prueba";
    static readonly byte[] Salt = new byte[16];
    /// <summary>
    /// Derived once on first use and shared by all tests, since Password and Salt never change.
    /// </summary>
    static readonly Lazy<byte[]> SharedKey = new(() => ProfileStore.DeriveKey(Password, Salt));
    protected static byte[] Key => SharedKey.Value;
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets a fresh GUID-named folder.
    /// </summary>
    protected readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
    protected string VaultPath => Path.Combine(Folder, "vault.mlv");

    protected VaultTest() => ClearRegistry();

    public void Dispose()
    {
        // The lock is released before the folder is deleted, whether or not the test took it.
        FileLock.ReleaseLock(VaultPath);
        ClearRegistry();
        Directory.Delete(Folder, true);
    }

    static void ClearRegistry()
    {
        foreach (var key in new[] { Strings.AppName, Strings.A() })
            if (Registry.CurrentUser.OpenSubKey(key) != null) Registry.CurrentUser.DeleteSubKeyTree(key);
    }

    private protected static BackupRecord Entry(string name, string group = "Grupo 001", string user = "", string password = "", string description = "")
    {
        var entry = new BackupRecord();
        entry.SetName(name); entry.SetGroup(group); entry.SetUser(user); entry.SetPassword(password); entry.SetDescription(description);
        return entry;
    }

    private protected void Write(params BackupRecord[] entries) => WriteGroups(new[] { Strings.Grupo001 }, entries);

    private protected void WriteGroups(string[] groups, params BackupRecord[] entries)
        => ProfileStore.SaveProfile(VaultPath, Key, Salt, entries.ToList(), groups.ToList());

    private protected (List<BackupRecord> entries, List<string> groups) Read() => ProfileStore.LoadProfile(VaultPath, Key);

    protected string[] SavedNames => Read().entries.Select(e => e.GetName()).ToArray();

    // The main window on the vault, as Program.Main opens it on the free plan.
    protected (bool Reopen, string FilePath, bool ReadOnly) Show(bool readOnly, int seconds, params Func<bool>[] steps)
    {
        var (entries, groups) = Read();
        (bool, string, bool) result = default;
        // The launcher's result is captured by the closure while Ui.Run drives the steps.
        Ui.Run(() => result = VaultLauncher.Show(entries, Key, VaultPath, LicenseService.LocalFreeKey, readOnly, groups), seconds, steps);
        return result;
    }

    // The window has rendered its groups and list.
    protected static Func<bool> Ready => () => Ui.Vault is Form form && Ui.All<Button>(form).Any(b => b.Tag is string);

    protected static Form Window => Ui.Vault!;
    protected static Func<bool> Click(string text) => () => { Ui.Click(Button(text)); return true; };
    protected static Button Button(string text) => Ui.Find<Button>(Window, text);
    protected static string[] Names => Ui.All<ListBox>(Window).First().Items.Cast<string>().ToArray();
    /// <summary>
    /// The editor's text boxes, ordered top to bottom. The tests use index 1 for the user and index
    /// 2 for the password.
    /// </summary>
    protected static TextBox[] Fields => Ui.All<TextBox>(Button(Strings.SaveChanges).Parent).OrderBy(t => t.Top).ToArray();
    /// <summary>
    /// The status label is recognised by its width of 762 pixels.
    /// </summary>
    protected static Label Status => Ui.All<Label>(Window).First(l => l.Width == 762);
    /// <summary>
    /// Group buttons are the ones whose Tag holds a string.
    /// </summary>
    protected static Button[] Groups => Ui.All<Button>(Window).Where(b => b.Tag is string).ToArray();
}
