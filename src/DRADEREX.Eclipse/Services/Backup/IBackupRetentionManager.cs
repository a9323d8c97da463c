namespace DRADEREX.Eclipse.Services.Backup;

/// <summary>
/// Deletes backup artifacts that have passed the configured retention window.
/// </summary>
public interface IBackupRetentionManager
{
    /// <summary>
    /// Delete backups older than the configured retention window.
    /// </summary>
    Task RunRetentionAsync(CancellationToken cancellationToken);
}
