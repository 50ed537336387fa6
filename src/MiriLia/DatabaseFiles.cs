/*
 * Keeps small per-user settings in the current user's registry hive, a most-recently-used list of
 * database paths, and a lock file beside an open database. RegistryStore and RecentDatabases each
 * open a key under HKEY_CURRENT_USER and read or write one named value. They swallow every
 * failure, so callers get a fallback value or a silent no-op instead of an exception. AddRecent
 * rebuilds the list from LoadRecent, so entries whose files no longer exist drop out whenever a
 * path is added. FileLock keeps one open stream in a static field from AcquireLock until
 * ReleaseLock, and ReadLockOwner probes whether some process still has the lock file open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace App.Dialogs
{
    static class RegistryStore
    {
        /// <summary>
        /// Returns the Strings.T() fallback when the key is missing, the value is missing, or the
        /// registry access throws.
        /// </summary>
        public static string ReadValue(string keyPath)
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(keyPath);
                return key?.GetValue(Strings.BA())?.ToString() ?? Strings.T();
            }
            catch
            {
                return Strings.T();
            }
        }

        /// <summary>
        /// CreateSubKey makes the key if it is absent. Any exception, such as denied access, is
        /// swallowed and nothing is written.
        /// </summary>
        public static void WriteValue(string keyPath, string value)
        {
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(keyPath);
                key.SetValue(Strings.BA(), value);
            }
            catch
            { }
        }
    }

    static class RecentDatabases
    {
        private const string RegistryPath = "Software\\MiriLia";
        private const string RecentValueName = "RecentDbs";
        /// <summary>
        /// AddRecent trims the list to this many entries after putting the newest path first.
        /// </summary>
        private const int MaxRecent = 8;

        /// <summary>
        /// Splits the stored value on '|' and keeps only non-blank entries whose file still exists,
        /// so deleted or moved databases vanish from the list. An empty stored value or any
        /// registry error gives an empty list, never null.
        /// </summary>
        public static List<string> LoadRecent()
        {
            try
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Strings.A());
                string stored = key?.GetValue(Strings.Ba())?.ToString() ?? Strings.T();
                if (string.IsNullOrEmpty(stored))
                {
                    return new List<string>();
                }

                return stored.Split('|').Where(entry => !string.IsNullOrWhiteSpace(entry) && System.IO.File.Exists(entry)).ToList();
            }
            catch
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Blank paths are ignored. An existing copy of the path is removed case-insensitively
        /// before the path is inserted at the front, so it appears only once. For example, with 8
        /// stored paths and a new one, the list grows to 9 and Take(8) drops the oldest.
        /// </summary>
        public static void AddRecent(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }
            try
            {
                List<string> recent = LoadRecent();
                recent.RemoveAll(entry => string.Equals(entry, path, StringComparison.OrdinalIgnoreCase));
                recent.Insert(0, path);

                if (recent.Count > MaxRecent)
                {
                    recent = recent.Take(MaxRecent).ToList();
                }

                using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Strings.A());
                // The list is stored as one joined string, which LoadRecent later splits on '|'.
                key.SetValue(Strings.Ba(), string.Join(Strings.S(), recent));
            }
            catch
            { }
        }
    }

    static class FileLock
    {
        /// <summary>
        /// A single static stream, so the class tracks only one held lock per process. The open
        /// handle is what marks the database as in use.
        /// </summary>
        private static System.IO.FileStream lockStream;

        private static string LockFilePath(string databasePath)
        {
            return databasePath + Strings.BB();
        }

        /// <summary>
        /// Returns null when no lock file exists, or when the file can be opened exclusively, which
        /// means no one holds it. Otherwise it returns the owner text and start time read from the
        /// file.
        /// </summary>
        public static (string user, DateTime started)? ReadLockOwner(string databasePath)
        {
            string lockPath = LockFilePath(databasePath);

            if (!System.IO.File.Exists(lockPath))
            {
                return null;
            }

            try
            {
                // Opening with FileShare.None and closing at once is a probe. It succeeds only if
                // no other handle is open, and an IOException means a holder exists.
                using (new System.IO.FileStream(lockPath, System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None))
                { }

                return null;
            }
            catch (System.IO.IOException)
            {
                try
                {
                    // FileShare.ReadWrite lets this read succeed alongside the holder's handle,
                    // which AcquireLock opens with FileShare.Read. The content is split on '|':
                    // the first part is the user, and the second is parsed as the start time,
                    // falling back to DateTime.Now.
                    using (System.IO.FileStream stream = new System.IO.FileStream(lockPath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                    using (System.IO.StreamReader reader = new System.IO.StreamReader(stream, System.Text.Encoding.UTF8))
                    {
                        string[] parts = reader.ReadToEnd().Split('|');

                        string user = parts.Length != 0 ? parts[0] : Strings.Bb();
                        DateTime started, parsed;
                        started = parts.Length > 1 && DateTime.TryParse(parts[1], out parsed) ? parsed : DateTime.Now;

                        return (user, started);
                    }
                }
                catch
                {
                    // If even the shared read fails, the database is still reported as locked,
                    // with a placeholder owner and the current time.
                    return (Strings.Bb(), DateTime.Now);
                }
            }
        }

        /// <summary>
        /// FileMode.Create truncates any leftover lock file. The stream stays open so that
        /// ReadLockOwner's exclusive probe fails while other processes can still read the owner
        /// text. Any failure leaves no lock and raises nothing.
        /// </summary>
        public static void AcquireLock(string databasePath)
        {
            try
            {
                lockStream = new System.IO.FileStream(LockFilePath(databasePath), System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite, System.IO.FileShare.Read);
                System.Text.Encoding encoding = System.Text.Encoding.UTF8;
                byte[] bytes = encoding.GetBytes($"{Environment.MachineName}{Strings.S()}{DateTime.Now.ToString(Strings.n())}");
                lockStream.Write(bytes, 0, bytes.Length);
                // Flush makes the written owner text visible to readers while the stream stays
                // open.
                lockStream.Flush();
            }
            catch
            { }
        }

        /// <summary>
        /// The stream is closed before the delete, because Windows refuses to delete a file that is
        /// still open without delete sharing. The field is cleared even if Dispose throws.
        /// </summary>
        public static void ReleaseLock(string databasePath)
        {
            try
            {
                lockStream?.Dispose();
            }
            catch
            { }

            lockStream = null;

            try
            {
                System.IO.File.Delete(LockFilePath(databasePath));
            }
            catch
            { }
        }
    }
}
