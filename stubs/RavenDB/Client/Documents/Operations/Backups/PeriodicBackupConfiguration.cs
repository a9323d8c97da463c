// Stand-in for RavenDB.Client (Raven.Client.Documents.Operations.Backups): the periodic backup
// task's configuration, as far as the Supervisor sets it.
namespace Raven.Client.Documents.Operations.Backups;

public enum BackupType
{
    Backup,
    Snapshot,
}

public class LocalSettings
{
    public string? FolderPath { get; set; }
}

public class RetentionPolicy
{
    public TimeSpan? MinimumBackupAgeToKeep { get; set; }
}

public class PeriodicBackupConfiguration
{
    /// <summary>0 for a new task; the server assigns the id.</summary>
    public long TaskId { get; set; }

    public string? Name { get; set; }

    public bool Disabled { get; set; }

    public BackupType BackupType { get; set; }

    public LocalSettings? LocalSettings { get; set; }

    /// <summary>Cron expression of the full backups.</summary>
    public string? FullBackupFrequency { get; set; }

    /// <summary>Cron expression of the incremental backups; null for none.</summary>
    public string? IncrementalBackupFrequency { get; set; }

    public RetentionPolicy? RetentionPolicy { get; set; }
}
