/*
 * Checks the rules behind the dialogs: when a backup is due, how backups are made and pruned, the
 * file lock, the recent list, licence parsing, payload extraction, and the image and pipe-list
 * helpers.
 */
using App.Dialogs;
using static App.Dialogs.Strings;

namespace MiriLia.Tests;

public class RuleTests : VaultTest
{
    [Fact]
    public void IsBackupDue_FollowsEnabledFolderAndEachFrequency()
    {
        // With the registry cleared nothing is due. Enabling backups alone is not enough, and
        // neither is naming a missing folder.
        Assert.False(RegistrySettings.IsBackupDue());
        RegistrySettings.SetBackupEnabled(true);
        Assert.False(RegistrySettings.IsBackupDue());
        RegistrySettings.SetBackupPath(Folder + "/no");
        Assert.False(RegistrySettings.IsBackupDue());
        RegistrySettings.SetBackupPath(Folder);
        // An existing folder with no last backup time is due at once.
        Assert.True(RegistrySettings.IsBackupDue());

        // Each frequency is paired with its period in days. A last backup 0.1 day short of the
        // period is not due, and 0.1 day past it is: for example 6.9 and 7.1 days ago for 7.
        foreach (var (frequency, days) in new[] { (BD(), 1), (Bg(), 7), (BH(), 30) })
        {
            RegistrySettings.SetBackupFrequency(frequency);
            RegistrySettings.SetLastBackupTime(DateTime.Now.AddDays(0.1 - days).ToString(n()));
            Assert.False(RegistrySettings.IsBackupDue());
            RegistrySettings.SetLastBackupTime(DateTime.Now.AddDays(-0.1 - days).ToString(n()));
            Assert.True(RegistrySettings.IsBackupDue());
        }
    }

    [Fact]
    public void CreateBackup_CopiesTheVaultAndKeepsOnlyTheNewestN()
    {
        Write(Entry("Alfa"));
        string backups = Directory.CreateDirectory(Folder + "/copias").FullName;
        foreach (var name in new[] { "MiriLia_20240101_100000.bak", "MiriLia_20250101_100000.bak", "MiriLia_20230101_100000.bak", "otro.txt" })
            File.WriteAllText(Path.Combine(backups, name), "");
        RegistrySettings.SetBackupPath(backups);
        RegistrySettings.SetRetentionCount(2);

        string made = RegistrySettings.CreateBackup(VaultPath)!;

        Assert.Equal(File.ReadAllText(VaultPath), File.ReadAllText(made));
        // With retention 2, only the 2025 copy and the new one stay. The 2023 and 2024 copies go,
        // and otro.txt is left alone.
        Assert.Equal(new[] { "MiriLia_20250101_100000.bak", Path.GetFileName(made), "otro.txt" },
                     Directory.GetFiles(backups).Select(Path.GetFileName).OrderBy(name => name));
        // Backing up a vault file that does not exist gives null.
        Assert.Null(RegistrySettings.CreateBackup(Folder + "/no.mlv"));
    }

    [Fact]
    public void FileLock_AHeldLockNamesItsOwnerAndTime_AReleasedOneNone()
    {
        Write();
        FileLock.AcquireLock(VaultPath);
        var owner = FileLock.ReadLockOwner(VaultPath)!.Value;
        // The recorded owner is the machine name, and the start time lies within the last minute.
        Assert.Equal(Environment.MachineName, owner.user);
        Assert.InRange((DateTime.Now - owner.started).TotalSeconds, 0, 60);

        FileLock.ReleaseLock(VaultPath);
        Assert.Null(FileLock.ReadLockOwner(VaultPath));
    }

    [Fact]
    public void RecentDatabases_NewestFirst_NoDuplicates_AtMostEight_MissingFilesDropped()
    {
        var files = Enumerable.Range(0, 10).Select(i => Folder + "/" + i).ToList();
        foreach (var file in files) { File.WriteAllText(file, ""); RecentDatabases.AddRecent(file); }
        RecentDatabases.AddRecent(files[5]);
        File.Delete(files[8]);

        // Adding ten files and then 5 again gives 5,9,8,7,6,4,3,2 after the cap of eight drops 1
        // and 0. Deleting 8 removes it on load, leaving seven.
        Assert.Equal(new[] { 5, 9, 7, 6, 4, 3, 2 }.Select(i => files[i]), RecentDatabases.LoadRecent());
    }

    [Fact]
    public void Licence_TheLocalFreeKeyGivesTheFreePlan_AnUnsignedLicenceIsRefused()
    {
        License license = LicenseService.LoadLicense(LicenseService.LocalFreeKey);
        // The free key gives the free edition, one device and no persistence, and it evaluates as
        // valid.
        Assert.Equal((FreeEdition, 1, false), (license.Edition, license.MaxDevices, license.IsPersistent));
        Assert.Equal((true, ar()), LicenseService.EvaluateLicense(LicenseService.LocalFreeKey));

        string payload = PayloadCodec.BuildPayload(new Dictionary<string, string> { [y()] = "ABCD", [z()] = b() });
        // A bare payload and one wrapped with a 256-byte blank signature both parse to null.
        Assert.Null(LicenseService.ParseLicense(payload));
        Assert.Null(LicenseService.ParseLicense("{\"payload\":" + payload + ",\"signature\":\"" + Convert.ToBase64String(new byte[256]) + "\"}"));
    }

    [Fact]
    public void PayloadCodec_ABuiltPayloadReadsBackThroughTheExtractors()
    {
        string payload = PayloadCodec.BuildPayload(new Dictionary<string, string> { ["nombre"] = "Ana \"la\" C:\\", ["max"] = "3", ["si"] = "true", ["no"] = "false" });

        // ExtractValue returns the value as it is escaped in the payload, with quotes and
        // backslashes still escaped. A missing key gives null.
        Assert.Equal("Ana \\\"la\\\" C:\\\\", PayloadCodec.ExtractValue(payload, "nombre"));
        Assert.Null(PayloadCodec.ExtractValue(payload, "falta"));
        // Missing keys fall back to the given default. HasFlag is true only for a true value.
        Assert.Equal((3, 7), (PayloadCodec.ExtractInt(payload, "max", 0), PayloadCodec.ExtractInt(payload, "falta", 7)));
        Assert.Equal((true, false, true), (PayloadCodec.ExtractBool(payload, "si", false), PayloadCodec.ExtractBool(payload, "no", true), PayloadCodec.ExtractBool(payload, "falta", true)));
        Assert.Equal((true, false), (PayloadCodec.HasFlag(payload, "si"), PayloadCodec.HasFlag(payload, "no")));
    }

    [Fact]
    public void ImageCodec_APngRoundTripKeepsPixels_ThePipeListDropsEmptyItems()
    {
        using var bitmap = new Bitmap(4, 3);
        bitmap.SetPixel(2, 1, Color.FromArgb(255, 10, 200, 30));
        using var back = (Bitmap)ImageBase64Codec.Base64ToImage(ImageBase64Codec.ImageToBase64(bitmap))!;
        // A 4×3 image keeps its size and its pixel at (2,1) through base64. Text that is not
        // base64 gives null.
        Assert.Equal((4, 3, bitmap.GetPixel(2, 1)), (back.Width, back.Height, back.GetPixel(2, 1)));
        Assert.Null(ImageBase64Codec.Base64ToImage("no es base64"));

        // Splitting drops empty items between and after pipes, and joining skips empty strings.
        Assert.Equal(new[] { "a", "b" }, ImageBase64Codec.SplitPipeList("a||b|"));
        Assert.Equal("a|b", ImageBase64Codec.JoinPipeList(new List<string> { "", "a", "", "b" }));
    }
}
