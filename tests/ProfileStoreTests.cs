using App.Dialogs;

namespace MiriLia.Tests;

public class ProfileStoreTests
{
    [Fact]
    public void SavedVaultLoadsBackWithTheSameKeyAndNotWithAnother()
    {
        string path = Path.GetTempFileName();
        try
        {
            var salt = new byte[16]; new Random(1).NextBytes(salt);
            byte[] key = ProfileStore.DeriveKey("correcta-1", salt);
            var entry = new BackupRecord();
            entry.SetSourcePath("Banco"); entry.SetTargetPath("ana"); entry.SetLastResult("p4ss");
            ProfileStore.SaveProfile(path, key, salt, new List<BackupRecord> { entry }, new List<string> { "Grupo 001" });

            var (entries, groups) = ProfileStore.LoadProfile(path, ProfileStore.DeriveKey("correcta-1", ProfileStore.ReadSalt(path)!));
            Assert.Equal("Banco", Assert.Single(entries).GetSourcePath());
            Assert.Equal("p4ss", entries[0].GetLastResult());
            Assert.Equal(new[] { "Grupo 001" }, groups);

            byte[] wrongKey = ProfileStore.DeriveKey("otra-clave", salt);
            Assert.Null(ProfileStore.Decrypt(File.ReadAllText(path).Trim(), wrongKey));
        }
        finally { File.Delete(path); }
    }
}
