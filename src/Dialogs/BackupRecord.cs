namespace App.Dialogs;

class BackupRecord
{
    public string GetId() { return id; }
    public void SetId(string value) { id = value; }
    string id = Guid.NewGuid().ToString(Strings.aK())[..8];

    public string GetTitle() { return title; }
    public void SetTitle(string value) { title = value; }
    string title = Strings.Bq();

    public string GetSourcePath() { return sourcePath; }
    public void SetSourcePath(string value) { sourcePath = value; }
    string sourcePath = Strings.T();

    public string GetTargetPath() { return targetPath; }
    public void SetTargetPath(string value) { targetPath = value; }
    string targetPath = Strings.T();

    public string GetLastResult() { return lastResult; }
    public void SetLastResult(string value) { lastResult = value; }
    string lastResult = Strings.T();

    public string GetRemarks() { return remarks; }
    public void SetRemarks(string value) { remarks = value; }
    string remarks = Strings.T();

    public string GetCreatedAt() { return createdAt; }
    public void SetCreatedAt(string value) { createdAt = value; }
    string createdAt = DateTime.Now.ToString(Strings.BR());

    public string GetUpdatedAt() { return updatedAt; }
    public void SetUpdatedAt(string value) { updatedAt = value; }
    string updatedAt = DateTime.Now.ToString(Strings.BR());

    public string GetNotes() { return notes; }
    public void SetNotes(string value) { notes = value; }
    string notes = Strings.T();
}
