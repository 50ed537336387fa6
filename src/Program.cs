/*
 * Opens a vault and unlocks it with the master password, then takes or reports its file lock and
 * settles the licence key. It hands all of this to VaultLauncher.Show, and loops, possibly at a
 * new path, while the window asks to reopen.
 */
using System.Security.Cryptography;
using System.Text;

namespace App.Dialogs;

static class Program
{
    [STAThread]
    internal static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        string? path = RegistryStore.ReadValue(Strings.AppName);
        // Fallback order is the stored path, then the newest recent vault, then the file picker.
        // An empty answer at the end exits.
        if (string.IsNullOrEmpty(path)) path = RecentDatabases.LoadRecent().FirstOrDefault();
        if (string.IsNullOrEmpty(path)) path = FilePickerDialog.ShowFilePicker(Strings.T());
        if (string.IsNullOrEmpty(path)) return;

        bool reopen = true;
        while (reopen)
        {
            RecentDatabases.AddRecent(path);
            RegistryStore.WriteValue(Strings.AppName, path);

            byte[]? key = null;
            while (key == null)
            {
                string? password = InputPrompt.Prompt(Strings.MasterPasswordTitle, Strings.MasterPasswordPrompt);
                // Cancelling the prompt (null) ends the program. Otherwise the loop repeats until
                // a key decrypts the file.
                if (password == null) return;
                string content = File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8).Trim() : string.Empty;
                // An absent or blank file becomes a new vault: a fresh random salt is drawn and an
                // empty profile is saved under the derived key.
                if (string.IsNullOrEmpty(content))
                {
                    var salt = new byte[16]; RandomNumberGenerator.Fill(salt);
                    key = ProfileStore.DeriveKey(password, salt);
                    ProfileStore.SaveProfile(path, key, salt, new List<BackupRecord>(), new List<string>());
                }
                else
                {
                    var candidate = ProfileStore.DeriveKey(password, ProfileStore.ReadSalt(path) ?? new byte[16]);
                    // A wrong password shows up as Decrypt returning null. The file is reread on
                    // every try.
                    if (ProfileStore.Decrypt(content, candidate) == null) MessageBoxes.Show(Strings.WrongPassword);
                    else key = candidate;
                }
            }

            var owner = FileLock.ReadLockOwner(path);
            // Any existing lock, even one taken from this machine, opens the vault read-only
            // without taking the lock.
            bool readOnly = owner.HasValue;
            if (readOnly)
                MessageBoxes.Show(Strings.LockedByPrefix + owner!.Value.user + Strings.LockedBySince + owner.Value.started.ToString(Strings.G())
                                  + Strings.LockedBySuffix, Strings.VaultTitleBlocked);
            else
                FileLock.AcquireLock(path);

            string licenseKey = LicenseService.LoadSavedLicense()?.LicenseKey ?? LicenseService.LocalFreeKey;
            var (valid, message) = LicenseService.EvaluateLicense(licenseKey);
            if (!valid)
            {
                MessageBoxes.Show(message);
                // An invalid licence is reported and replaced by the free key instead of stopping
                // the start.
                licenseKey = LicenseService.LocalFreeKey;
            }

            var (entries, groups) = ProfileStore.LoadProfile(path, key);
            var result = VaultLauncher.Show(entries, key, path, licenseKey, readOnly, groups);
            // The launcher's final ReadOnly decides the release, so a window that became writable
            // has its lock released here.
            if (!result.ReadOnly) FileLock.ReleaseLock(path);
            reopen = result.Reopen;
            path = result.FilePath;
        }
    }
}
