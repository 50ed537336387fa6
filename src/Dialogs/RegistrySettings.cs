/*
 * Persists backup settings as string values under a current-user registry key and performs the
 * backup copy itself. The typed Read overloads return the supplied fallback when the key or value
 * is missing or unreadable. The Write overloads create the key on demand and silently drop
 * failures. IsBackupDue combines the enabled flag, the folder, the last-run time and the frequency
 * into one check. CreateBackup copies a file into the folder, records the time and prunes older
 * copies.
 */
using Microsoft.Win32;

namespace App.Dialogs;

static class RegistrySettings
{
    private const string RegistryPath = "Software\\MiriLia\\Backup";

    
    public static bool GetBackupEnabled() => Read(Strings.BC(), false);
    
    public static void SetBackupEnabled(bool value) => Write(Strings.BC(), value);

    
    public static string GetBackupFrequency() => Read(Strings.Bc(), Strings.BD());

    
    public static void SetBackupFrequency(string value) => Write(Strings.Bc(), value);

    
    public static int GetRetentionCount() => Read(Strings.Bd(), 3);

    
    public static void SetRetentionCount(int value) => Write(Strings.Bd(), value);

    
    public static string GetBackupPath() => Read(Strings.BE(), Strings.T());

    
    public static void SetBackupPath(string value) => Write(Strings.BE(), value);

    
    public static string GetLastBackupTime() => Read(Strings.Be(), Strings.T());

    
    public static void SetLastBackupTime(string value) => Write(Strings.Be(), value);


    static string Read(string name, string fallback)
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(Strings.BF());
            return key?.GetValue(name)?.ToString() ?? fallback;
        }
        catch
        {
            return fallback;
        }
    }

    static bool Read(string name, bool fallback)
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(Strings.BF());
            string?    value = key?.GetValue(name)?.ToString();
            // Only a stored value equal to Strings.Bf() reads as true; any other stored text reads
            // as false, not as the fallback.
            return value is null ? fallback : value == Strings.Bf();
        }
        catch
        {
            return fallback;
        }
    }

    static int Read(string name, int fallback)
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(Strings.BF());
            string?    value = key?.GetValue(name)?.ToString();
            // Text that int.Parse rejects, such as "abc", throws and is caught, so the fallback is
            // returned.
            return value is null ? fallback : int.Parse(value);
        }
        catch
        {
            return fallback;
        }
    }

    static void Write(string name, string value)
    {
        try
        {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(Strings.BF(), writable: true);
            key.SetValue(name, value ?? Strings.T());
        }
        catch { /* intentionally empty — nothing actionable to do */ }
    }

    static void Write(string name, bool value)
    {
        try
        {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(Strings.BF(), writable: true);
            // Booleans are stored as one of two strings, and the bool Read compares against the
            // first of them.
            key.SetValue(name, value ? Strings.Bf() : Strings.BG());
        }
        catch { /* intentionally empty — nothing actionable to do */ }
    }

    static void Write(string name, int value)
    {
        try
        {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(Strings.BF(), writable: true);
            key.SetValue(name, value.ToString());
        }
        catch { /* intentionally empty — nothing actionable to do */ }
    }

    
    public static bool IsBackupDue()
    {
        if (!GetBackupEnabled()) return false;

        string path = GetBackupPath();
        // A folder that is unset or does not exist means no backup is due, even when backups are
        // enabled.
        if (string.IsNullOrEmpty(path) || !Directory.Exists(path)) return false;

        string last = GetLastBackupTime();
        if (string.IsNullOrEmpty(last)) return true;
        // A last time that is empty or fails to parse counts as due, so the first run happens
        // straight away.
        if (!DateTime.TryParse(last, out DateTime lastTime)) return true;

        DateTime now       = System.DateTime.Now;
        string   frequency = GetBackupFrequency();

        // Each frequency value maps to an elapsed-time threshold. With a last backup two days ago,
        // Strings.Bg() gives 2 < 7 and returns false, while Strings.BD() gives 48 ≥ 24 hours and
        // returns true. Any unrecognised frequency is never due.
        return frequency switch
        {
            var _ when frequency == Strings.BD() => (now - lastTime).TotalHours >= 24,
            var _ when frequency == Strings.Bg() => (now - lastTime).TotalDays >= 7,
            var _ when frequency == Strings.BH() => (now - lastTime).TotalDays >= 30,
            _                                    => false
        };
    }

    public static string? CreateBackup(string sourceFile)
    {
        if (string.IsNullOrEmpty(sourceFile) || !File.Exists(sourceFile)) return null;

        string folder = GetBackupPath();
        if (string.IsNullOrEmpty(folder)) return null;

        try
        {
            Directory.CreateDirectory(folder);

            string stamp  = DateTime.Now.ToString(Strings.Bh());
            string target = Path.Combine(folder, Strings.BI() + stamp + Strings.Bi());

            // If the target name already exists, overwrite replaces that file instead of throwing.
            File.Copy(sourceFile, target, overwrite: true);

            // The last-backup time is recorded only after the copy succeeds, because a throwing
            // copy jumps straight to the catch.
            SetLastBackupTime(DateTime.Now.ToString(Strings.n()));

            int             keep  = GetRetentionCount();
            // Files matching Strings.BJ() are ordered by name, descending, and every file after
            // the first keep is deleted. This keeps the newest copies only as long as the file
            // names sort in time order. A failure on any single delete is ignored so that pruning
            // continues.
            IEnumerable<string> backups = Directory.GetFiles(folder, Strings.BJ())
                                               .OrderByDescending(x => x)
                                               .ToList();

            foreach (string oldFile in backups.Skip(keep))
            {
                try { File.Delete(oldFile); } catch { /* intentionally empty — nothing actionable to do */ }
            }

            return target;
        }
        catch
        {
            return null;
        }
    }
}
