/*
 * Holds a snapshot of backup health: one overall rating plus separate status records for the
 * RavenDB, classic and cloud upload parts. Each part carries its own healthy flag, timestamps and
 * last error text.
 */
namespace DRADEREX.Eclipse.Services.Backup;

public enum BackupHealth
{
    Unknown,
    Healthy,
    Warning,
    Error
}

public class BackupStatus
{
    /// <summary>
    /// Starts as Unknown, the first member and also the default value of the enum, so a status that
    /// was never checked does not read as Healthy.
    /// </summary>
    public BackupHealth OverallHealth { get; set; } = BackupHealth.Unknown;
    public DateTime? LastChecked { get; set; }
    public RavenDbBackupStatus RavenDb { get; set; } = new();
    public ClassicBackupStatus Classic { get; set; } = new();
    public CloudUploadStatus CloudUpload { get; set; } = new();
}

public class RavenDbBackupStatus
{
    public bool IsHealthy { get; set; }
    public DateTime? LastFullBackup { get; set; }
    public DateTime? LastIncrementalBackup { get; set; }
    public DateTime? NextScheduledBackup { get; set; }
    /// <summary>
    /// Nullable, so a size that is not known stays distinct from zero bytes.
    /// </summary>
    public long? BackupSizeBytes { get; set; }
    public string? LastError { get; set; }
}

public class ClassicBackupStatus
{
    public bool IsHealthy { get; set; }
    public DateTime? LastBackup { get; set; }
    public int ActiveFilesCount { get; set; }
    public int HistoryMonthsBackedUp { get; set; }
    public long? BackupSizeBytes { get; set; }
    public string? LastError { get; set; }
}

public class CloudUploadStatus
{
    public bool IsHealthy { get; set; }
    public DateTime? LastUpload { get; set; }
    public int PendingUploads { get; set; }
    /// <summary>
    /// Not nullable, unlike the other sizes, so it reads 0 when nothing has been uploaded.
    /// </summary>
    public long TotalUploadedBytes { get; set; }
    public string? LastError { get; set; }
}
