/*
 * Holds one stored entry as plain string fields behind Get/Set method pairs, with no validation or
 * logic between them. A new instance starts with a fresh short identifier and with creation and
 * update stamps taken from the local clock at construction. The remaining text fields start from
 * shared string helpers.
 */
namespace App.Dialogs;

class BackupRecord
{
    public string GetId() { return id; }
    public void SetId(string value) { id = value; }
    /// <summary>
    /// Takes the first eight characters of a newly generated GUID, so each construction yields a
    /// different id unless a caller overwrites it.
    /// </summary>
    string id = Guid.NewGuid().ToString(Strings.aK())[..8];

    public string GetGroup() { return group; }
    public void SetGroup(string value) { group = value; }
    string group = Strings.Bq();

    public string GetName() { return name; }
    public void SetName(string value) { name = value; }
    string name = Strings.T();

    public string GetUser() { return user; }
    public void SetUser(string value) { user = value; }
    string user = Strings.T();

    public string GetPassword() { return password; }
    public void SetPassword(string value) { password = value; }
    string password = Strings.T();

    public string GetDescription() { return description; }
    public void SetDescription(string value) { description = value; }
    string description = Strings.T();

    public string GetCreatedAt() { return createdAt; }
    public void SetCreatedAt(string value) { createdAt = value; }
    string createdAt = DateTime.Now.ToString(Strings.BR());

    public string GetUpdatedAt() { return updatedAt; }
    public void SetUpdatedAt(string value) { updatedAt = value; }
    string updatedAt = DateTime.Now.ToString(Strings.BR());

    public string GetAttachments() { return attachments; }
    public void SetAttachments(string value) { attachments = value; }
    string attachments = Strings.T();
}
