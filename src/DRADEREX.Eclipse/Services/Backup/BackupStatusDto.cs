/*
 * Shapes backup data for the wire: a status with its health as text, the result of a triggered
 * backup, an Azure credential test request, schedule preset descriptions and the editable
 * configuration.
 */
namespace DRADEREX.Eclipse.Services.Backup;

public class BackupStatusDto
{
    /// <summary>
    /// Health as text; the default matches the name of BackupHealth.Unknown, the default of
    /// BackupStatus.OverallHealth.
    /// </summary>
    public string OverallHealth { get; set; } = "Unknown";
    public DateTime? LastChecked { get; set; }
    /// <summary>
    /// Reuses the domain status classes directly, so their property names are part of the wire
    /// shape.
    /// </summary>
    public RavenDbBackupStatus RavenDb { get; set; } = new();
    public ClassicBackupStatus Classic { get; set; } = new();
    public CloudUploadStatus CloudUpload { get; set; } = new();
}

public class BackupTriggerResultDto
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public string? Error { get; set; }
}

public class AzureTestRequestDto
{
    public string AccountName { get; set; } = "";
    public string AccountKey { get; set; } = "";
    public string ContainerName { get; set; } = "";
}

public class SchedulePresetDto
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>
    /// The cron expression text for the preset given by Name.
    /// </summary>
    public string Cron { get; set; } = "";
}

/// <summary>
/// Wire form of BackupConfiguration: presets and the storage mode as names; the customer key
/// goes in plain text on the way in only, and comes back as HasCustomerAzureKey.
/// </summary>
public class BackupConfigDto
{
    /// <summary>
    /// RavenTaskId, ExcludePatterns and RemoteFolderPrefix from the configuration have no field
    /// here.
    /// </summary>
    public bool Enabled { get; set; }
    public string Schedule { get; set; } = "";
    public string LocalBackupPath { get; set; } = "";
    public int RetentionDays { get; set; }
    public bool RavenDbEnabled { get; set; }
    public string? RavenDbIncrementalSchedule { get; set; }
    /// <summary>
    /// RavenDbUrl and DraderexBackupAvailable have no matching property in BackupConfiguration.
    /// </summary>
    public string? RavenDbUrl { get; set; }
    public bool ClassicEnabled { get; set; }
    public string? ClassicEclipsePath { get; set; }
    public bool CloudEnabled { get; set; }
    public string CloudStorageMode { get; set; } = "";
    public string? CustomerAzureAccountName { get; set; }
    public string? CustomerAzureAccountKey { get; set; }
    public string? CustomerAzureContainerName { get; set; }
    public bool HasCustomerAzureKey { get; set; }
    public bool DraderexBackupAvailable { get; set; }
}
