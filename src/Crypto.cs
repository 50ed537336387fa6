/*
 * Encrypts and decrypts a profile of records and group names. A key is derived from the master
 * password and a salt with PBKDF2, the plaintext is encrypted with AES-CBC under a fresh IV, and
 * the file holds Base64 of salt, IV and ciphertext, so ReadSalt can recover the salt before any
 * key exists. The plaintext is JSON-like text written by AccountsToJson and Kv and read back by
 * SplitObjects, ExtractField and ExtractJsonAfterMarker. Serialize and Deserialize produce and
 * read a second text form of the same data without files or encryption.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace App.Dialogs;

static class ProfileStore
{
    /// <summary>
    /// PBKDF2 round count. Changing it changes every derived key, so files written with the old
    /// value would no longer decrypt.
    /// </summary>
    const int Iterations  = 600000;
    const int SaltSize    = 16;
    const int AES_IV_SIZE = 16;

    /// <summary>
    /// Produces 32 bytes, the AES-256 key size that Encrypt and Decrypt set. The same password and
    /// salt always yield the same key.
    /// </summary>
    public static byte[] DeriveKey(string masterPassword, byte[] salt)
    {
        using var kdf = new Rfc2898DeriveBytes(masterPassword, salt, Iterations, HashAlgorithmName.SHA256);
        return kdf.GetBytes(32);
    }

    /// <summary>
    /// Returns the first 16 bytes of the decoded file, which Encrypt wrote as the salt. A missing
    /// file, bad Base64 or a too-short payload gives null, because every exception is caught.
    /// </summary>
    public static byte[]? ReadSalt(string path)
    {
        try
        {
            var text = File.ReadAllText(path, Encoding.UTF8).Trim();
            var combined = Convert.FromBase64String(text);
            if (combined.Length < SaltSize) return null;
            return combined.Take(SaltSize).ToArray();
        }
        catch { return null; }
    }

    public static string Encrypt(string plainText, byte[] key, byte[] salt)
    {
        using var aes = Aes.Create();
        aes.KeySize = 256;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        // A new random IV is made on each call, so saving the same data twice gives different
        // files. The IV is stored after the salt for Decrypt to read.
        aes.GenerateIV();

        using var enc = aes.CreateEncryptor(key, aes.IV);
        var plainBytes = Encoding.UTF8.GetBytes(plainText);
        var cipherBytes = enc.TransformFinalBlock(plainBytes, 0, plainBytes.Length);

        // Layout is bytes 0-15 salt, 16-31 IV, then the ciphertext. The salt must be at least 16
        // bytes or BlockCopy throws.
        var combined = new byte[SaltSize + aes.IV.Length + cipherBytes.Length];
        Buffer.BlockCopy(salt, 0, combined, 0, SaltSize);
        Buffer.BlockCopy(aes.IV, 0, combined, SaltSize, aes.IV.Length);
        Buffer.BlockCopy(cipherBytes, 0, combined, SaltSize + aes.IV.Length, cipherBytes.Length);
        return Convert.ToBase64String(combined);
    }

    public static string? Decrypt(string base64, byte[] key)
    {
        try
        {
            var combined = Convert.FromBase64String(base64);
            // The input needs a salt, an IV and at least one cipher byte, so a 32-byte payload
            // returns null. The stored salt is skipped here because the caller's key already
            // depends on it.
            if (combined.Length < SaltSize + AES_IV_SIZE + 1) return null;
            var iv = combined.Skip(SaltSize).Take(AES_IV_SIZE).ToArray();
            var cipher = combined.Skip(SaltSize + AES_IV_SIZE).ToArray();

            using var aes = Aes.Create();
            aes.KeySize = 256;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;

            using var dec = aes.CreateDecryptor(key, iv);
            // A wrong key or corrupted data usually throws on padding, and the catch turns that
            // into null. Callers cannot tell this apart from bad Base64.
            var plainBytes = dec.TransformFinalBlock(cipher, 0, cipher.Length);
            return Encoding.UTF8.GetString(plainBytes);
        }
        catch { return null; }
    }

    // 讀取檔案並解密
    public static (List<BackupRecord>, List<string>) LoadProfile(
        string filePath, byte[] key)
    {
        var accounts = new List<BackupRecord>();
        var groups = new List<string>();

        // Every early exit and the catch still pass through DeduplicateAndDefault. Callers
        // therefore always get at least one group, even for a missing, empty or undecryptable
        // file.
        if (!File.Exists(filePath)) return DeduplicateAndDefault(accounts, groups);

        try
        {
            var base64 = File.ReadAllText(filePath, Encoding.UTF8).Trim();
            if (string.IsNullOrEmpty(base64)) return DeduplicateAndDefault(accounts, groups);

            var plain = Decrypt(base64, key);
            if (plain == null) return DeduplicateAndDefault(accounts, groups);
            plain = plain.Trim();

            // Text that starts with the same prefix AccountsToJson opens its array with is read as
            // a bare record list with no groups. Otherwise each part is pulled from after its
            // marker key, and a part that is missing keeps its empty list.
            if (plain.StartsWith(Strings.BS()))
            {
                accounts = ParseItems(plain);
            }
            else
            {
                var dictJson   = ExtractJsonAfterMarker(plain, Strings.Bs(), '[', ']');
                var groupsJson = ExtractJsonAfterMarker(plain, Strings.BT(), '[', ']');
                if (dictJson != null)   accounts = ParseItems(dictJson);
                if (groupsJson != null) groups   = ParseStringList(groupsJson);
            }

            return DeduplicateAndDefault(accounts, groups);
        }
        catch { return DeduplicateAndDefault(accounts, groups); }
    }

    // 將每筆資料的標題補入分組清單，清單為空時加入預設值
    static (List<BackupRecord>, List<string>) DeduplicateAndDefault(
        List<BackupRecord> records, List<string> groups)
    {
        // Appends each distinct group used by a record that the list lacks, keeping the existing
        // order; duplicates already in the list stay. For example, groups [A] with record groups
        // A, B, B give [A, B], and no records with no groups give just the default.
        foreach (var group in records.Select(r => r.GetGroup()).Distinct())
            if (!groups.Contains(group)) groups.Add(group);
        if (groups.Count == 0) groups.Add(Strings.Bq());
        return (records, groups);
    }

    // 加密並寫入檔案
    public static void SaveProfile(string filePath, byte[] key, byte[] salt,
        List<BackupRecord> accounts, List<string> groups)
    {
        // The plaintext wraps the record array and the group array under the markers LoadProfile
        // searches for. The caller's salt is reused, and Encrypt adds a new IV.
        var dictJson  = AccountsToJson(accounts);
        var listJson  = Strings.BS()
            + string.Join(Strings.aZ(), groups.Select(x => Strings.W() + EscapeJson(x) + Strings.W()))
            + Strings.Bt();
        var plainText = Strings.BU() + dictJson + Strings.Bu() + listJson + Strings.az();
        File.WriteAllText(filePath, Encrypt(plainText, key, salt), Encoding.UTF8);
    }

    /// <summary>
    /// A null value becomes Strings.T(). The two replacements run in a fixed order, and
    /// ParseStringList applies their reverses in the opposite order.
    /// </summary>
    static string EscapeJson(string s) =>
        (s ?? Strings.T()).Replace(Strings.X(), Strings.w()).Replace(Strings.W(), Strings.v());

    // 從標記後取出平衡括號內的完整區塊（支援 JSON 字串內的括號）
    static string? ExtractJsonAfterMarker(string s, string marker, char open, char close)
    {
        // The marker must be wrapped in Strings.W() on both sides, the same wrapping SaveProfile
        // writes.
        var start = s.IndexOf(Strings.W() + marker + Strings.W());
        if (start < 0) return null;
        var bracketStart = s.IndexOf(open, start);
        if (bracketStart < 0) return null;

        int depth = 0;
        // Counts open and close characters to find the match of the first opening one. Quoted
        // strings are skipped, and a backslash skips the next character, so brackets inside values
        // are ignored. For example, [["a"],"]"] returns the whole outer block; unbalanced input
        // returns null.
        for (int i = bracketStart; i < s.Length; i++)
        {
            var ch = s[i];
            if (ch == '"')
            {
                i++;
                while (i < s.Length)
                {
                    if (s[i] == '\\') { i += 2; continue; }
                    if (s[i] == '"') break;
                    i++;
                }
            }
            else if (ch == open)  { depth++; }
            else if (ch == close)
            {
                depth--;
                if (depth == 0) return s.Substring(bracketStart, i - bracketStart + 1);
            }
        }
        return null;
    }

    // 解析字串陣列
    static List<string> ParseStringList(string json)
    {
        var result = new List<string>();
        // Takes capture group 1 of each match of the Strings.BV() pattern and reverses
        // EscapeJson's replacements.
        foreach (Match m in Regex.Matches(json, Strings.BV()))
            result.Add(m.Groups[1].Value
                .Replace(Strings.v(), Strings.W())
                .Replace(Strings.w(), Strings.X()));
        return result;
    }

    public static string Serialize(List<BackupRecord> accounts, List<string> groups)
    {
        var dictJson = AccountsToJson(accounts);
        // Groups are joined with the Strings.Bv() separator and then escaped. Deserialize runs
        // Regex.Unescape before splitting on the same separator.
        var listText = string.Join(Strings.Bv(), groups)
            .Replace(Strings.X(), Strings.w())
            .Replace(Strings.W(), Strings.v());
        return Strings.BW() + dictJson + Strings.Bw() + listText + Strings.BX();
    }

    public static (List<BackupRecord>, List<string>) Deserialize(string text)
    {
        // With no match, both parts come back empty. An empty list text gives no groups at all,
        // without the default group that LoadProfile adds.
        var m = Regex.Match(text, Strings.Bx(), RegexOptions.Singleline);
        var accounts = m.Success ? ParseItems(m.Groups[1].Value) : new List<BackupRecord>();
        var listText = m.Success ? m.Groups[2].Value : Strings.T();
        var groups = string.IsNullOrEmpty(listText)
            ? new List<string>()
            : Regex.Unescape(listText).Split(Strings.Bv(), StringSplitOptions.None).ToList();
        return (accounts, groups);
    }

    // 產生 JSON 陣列字串
    static string AccountsToJson(List<BackupRecord> accounts)
    {
        // Writes nine fields per record in a fixed order, with commas between records. An empty
        // list gives just the opening prefix and the closing bracket.
        var sb = new StringBuilder(Strings.BS());
        for (int i = 0; i < accounts.Count; i++)
        {
            if (i > 0) sb.Append(',');
            var a = accounts[i];
            sb.Append('{');
            Kv(sb, Strings.BY(), a.GetId());          sb.Append(',');
            Kv(sb, Strings.By(), a.GetGroup());       sb.Append(',');
            Kv(sb, Strings.BZ(), a.GetName());        sb.Append(',');
            Kv(sb, Strings.Bz(), a.GetUser());        sb.Append(',');
            Kv(sb, Strings.bA(), a.GetPassword());    sb.Append(',');
            Kv(sb, Strings.ba(), a.GetDescription()); sb.Append(',');
            Kv(sb, Strings.bB(), a.GetCreatedAt());   sb.Append(',');
            Kv(sb, Strings.bb(), a.GetUpdatedAt());   sb.Append(',');
            Kv(sb, Strings.bC(), a.GetAttachments() ?? Strings.T());
            sb.Append('}');
        }
        sb.Append(']');
        return sb.ToString();
    }

    // 寫入 JSON 跳脫後的欄位
    static void Kv(StringBuilder sb, string key, string value)
    {
        sb.Append('"');
        sb.Append(key);
        sb.Append(Strings.bc());
        // The replacements run in this order on the value, and each one also sees the output of
        // the ones before it. A null value is written as Strings.T().
        sb.Append((value ?? Strings.T())
            .Replace(Strings.X(), Strings.w())
            .Replace(Strings.W(), Strings.v())
            .Replace(Strings.u(), Strings.bD())
            .Replace(Strings.U(), Strings.bd()));
        sb.Append('"');
    }

    // 解析 JSON 物件陣列
    public static List<BackupRecord> ParseItems(string json)
    {
        var result = new List<BackupRecord>();
        json = json.Trim();
        // Strips the first and last characters as the array brackets. Input equal to Strings.bE()
        // or shorter than two characters gives an empty list.
        if (json == Strings.bE() || json.Length < 2) return result;
        json = json.Substring(1, json.Length - 2);

        foreach (var obj in SplitObjects(json))
        {
            var record = new BackupRecord();
            // A missing id gets the first 8 characters of a new GUID formatted with Strings.aK(),
            // so it differs on every load. Missing timestamps get the current time, and other
            // missing fields get fixed defaults.
            record.SetId(ExtractField(obj, Strings.BY())
                ?? Guid.NewGuid().ToString(Strings.aK()).Substring(0, 8));
            record.SetGroup(ExtractField(obj, Strings.By()) ?? Strings.Bq());
            record.SetName(ExtractField(obj, Strings.BZ()) ?? Strings.T());
            record.SetUser(ExtractField(obj, Strings.Bz()) ?? Strings.T());
            record.SetPassword(ExtractField(obj, Strings.bA()) ?? Strings.T());
            record.SetDescription(ExtractField(obj, Strings.ba()) ?? Strings.T());
            record.SetCreatedAt(ExtractField(obj, Strings.bB())
                ?? DateTime.Now.ToString(Strings.BR()));
            record.SetUpdatedAt(ExtractField(obj, Strings.bb())
                ?? DateTime.Now.ToString(Strings.BR()));
            record.SetAttachments(ExtractField(obj, Strings.bC()) ?? Strings.T());
            result.Add(record);
        }
        return result;
    }

    // 依大括號深度切出各個物件（略過字串內的括號）
    static List<string> SplitObjects(string s)
    {
        var result = new List<string>();
        int depth = 0;
        int start = -1;
        // Collects each top-level object from its opening brace to the matching closing one.
        // Quoted text is skipped so braces inside values are ignored, text between objects such as
        // commas is dropped, and an unclosed final object is not returned.
        for (int i = 0; i < s.Length; i++)
        {
            var ch = s[i];
            if (ch == '{')
            {
                if (depth == 0) start = i;
                depth++;
            }
            else if (ch == '}')
            {
                depth--;
                if (depth == 0 && start >= 0)
                {
                    result.Add(s.Substring(start, i + 1 - start));
                    start = -1;
                }
            }
            else if (ch == '"')
            {
                i++;
                while (i < s.Length)
                {
                    if (s[i] == '\\') { i += 2; continue; }
                    if (s[i] == '"') break;
                    i++;
                }
            }
        }
        return result;
    }

    static string? ExtractField(string obj, string key)
    {
        // The key is inserted into the regex pattern as is. Capture group 1 goes through
        // Regex.Unescape, which can throw on a bad escape; LoadProfile catches that, otherwise it
        // reaches the caller of ParseItems.
        var m = Regex.Match(obj, Strings.W() + key + Strings.be());
        if (!m.Success) return null;
        return Regex.Unescape(m.Groups[1].Value);
    }
}
