/*
 * Round-trips vaults through ProfileStore: the encrypted save and load, the bare-array format, the
 * unencrypted Serialize/Deserialize pair, and the missing or empty file.
 */
using App.Dialogs;

namespace MiriLia.Tests;

public class ProfileStoreTests : VaultTest
{
    [Fact]
    public void ASavedVaultLoadsBackWithTheSameKeyAndQuotesBackslashesLineBreaks_TheWrongKeyDoesNotDecryptIt()
    {
        // Quotes, backslashes, LF and CRLF breaks and non-ASCII letters must all come back
        // unchanged.
        var entry = Entry("Dice \"hola\"", group: "Grupo \"A\"", user: "C:\\Users\\nora\\raíz", password: "p\\\"q", description: "línea 1\nlínea 2\r\nfin");
        WriteGroups(new[] { "Grupo \"A\"" }, entry);

        string[] values(BackupRecord e) => new[] { e.GetName(), e.GetUser(), e.GetPassword(), e.GetDescription(), e.GetGroup() };
        var (entries, groups) = Read();
        Assert.Equal(values(entry), values(entries.Single()));
        Assert.Equal(new[] { "Grupo \"A\"" }, groups);
        // A key derived from another password, using the stored salt, must not decrypt the file.
        Assert.Null(ProfileStore.Decrypt(File.ReadAllText(VaultPath), ProfileStore.DeriveKey("otra-clave", ProfileStore.ReadSalt(VaultPath)!)));
    }

    [Fact]
    public void TheOlderBareArrayFormatLoadsWithItsGroups()
    {
        // The zero-filled 16-byte salt matches VaultTest's Salt, so Key decrypts this file.
        File.WriteAllText(VaultPath, ProfileStore.Encrypt("[{\"id\":\"1\",\"group\":\"Viejo\",\"name\":\"Alfa\",\"user\":\"ana\"}]", Key, new byte[16]));

        var (entries, groups) = Read();
        // The entry's group also becomes the only group in the list.
        Assert.Equal(new[] { "Alfa", "ana", "Viejo", "Viejo" }, new[] { entries[0].GetName(), entries[0].GetUser(), entries[0].GetGroup(), groups.Single() });
    }

    [Fact]
    public void SerializeAndDeserializeRoundTripForUndo()
    {
        var entries = new List<BackupRecord> { Entry("Alfa", user: "a\"1"), Entry("Beta", group: "Trabajo", description: "x\ny") };

        var (back, groups) = ProfileStore.Deserialize(ProfileStore.Serialize(entries, new List<string> { "Grupo 001", "Trabajo", "Vacío \"A\\B\"" }));

        Assert.Equal(new[] { "Grupo 001", "Trabajo", "Vacío \"A\\B\"" }, groups);
        Func<BackupRecord, string> text = e => e.GetName() + e.GetUser() + e.GetDescription() + e.GetGroup() + e.GetId();
        Assert.Equal(entries.Select(text), back.Select(text));
    }

    [Fact]
    public void AMissingOrEmptyFileGivesTheDefaultGroup()
    {
        // Read runs on the missing file first, then on an empty one. Each must yield only Grupo001
        // and no entries, because the group names followed by the entry names must equal that
        // single item.
        var missing = Read();
        File.WriteAllText(VaultPath, "");

        foreach (var (entries, groups) in new[] { missing, Read() })
            Assert.Equal(new[] { Strings.Grupo001 }, groups.Concat(entries.Select(e => e.GetName())));
    }
}
