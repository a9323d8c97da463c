namespace DRADEREX.Eclipse.Services.Backup;

public class RavenDbBackupConfig
{
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// Defaults to every six hours; null leaves incremental backups unscheduled.
    /// </summary>
    public BackupSchedulePreset? IncrementalSchedule { get; set; } = BackupSchedulePreset.EverySixHours;
    public long? RavenTaskId { get; set; }
}

public class ClassicBackupConfig
{
    public bool Enabled { get; set; } = true;
    public string? EclipsePathOverride { get; set; }
    /// <summary>
    /// Entries mix literal names and wildcard patterns; "backup*" keeps earlier backup output out
    /// of the folder backup.
    /// </summary>
    public List<string> ExcludePatterns { get; set; } = [".agent", "*.log", "*.tmp", "backup*"];
}

public class CloudUploadConfig
{
    public bool Enabled { get; set; }
    public AzureStorageMode StorageMode { get; set; }
    public string? CustomerAzureAccountName { get; set; }
    /// <summary>
    /// Holds the key only in encrypted form; it must be decrypted before any storage call.
    /// </summary>
    public string? CustomerAzureAccountKeyEncrypted { get; set; }
    public string? CustomerAzureContainerName { get; set; }
    public string? RemoteFolderPrefix { get; set; }
}
