namespace Best.Data;

public class DatabaseBackupInfo
{
    public string FileName { get; set; } = string.Empty;

    public long SizeBytes { get; set; }
    public DateTime LastModified { get; set; }

    /// When the copy was taken — read from its name, since copying the folder
    /// or its contents resets the file's own timestamps.
    public DateTime TakenOn { get; set; }

    /// The end of the retention period. Past this date a copy may be deleted.
    public DateTime KeepUntil { get; set; }

    /// <summary>
    /// Set from BackupRetention.MayBeDeleted using TakenOn, not LastModified.
    /// </summary>
    public bool MayBeDeleted { get; set; }
}
