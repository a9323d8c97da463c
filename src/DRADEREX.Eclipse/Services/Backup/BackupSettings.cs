using DRADEREX.Eclipse.Configuration;

namespace DRADEREX.Eclipse.Services.Backup;

/// <summary>
/// The backup settings, saved in the state directory and edited on /backup and api/backup.
/// </summary>
public class BackupConfiguration
{
    public bool Enabled { get; set; }
    public BackupSchedulePreset Schedule { get; set; } = BackupSchedulePreset.DailyMidnight;
    public string LocalBackupPath { get; set; } = Path.Combine(SupervisorPaths.SupervisorDataDirectory, "Backups");
    public int RetentionDays { get; set; } = 30;
    public RavenDbBackupConfig RavenDb { get; set; } = new();
    public ClassicBackupConfig Classic { get; set; } = new();
    public CloudUploadConfig CloudUpload { get; set; } = new();
}

/// <summary>
/// Where backups are uploaded: nowhere, to DRADEREX's storage, or to the customer's own account.
/// </summary>
public enum AzureStorageMode
{
    None,
    DraderexManaged,
    CustomerProvided
}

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
