namespace DRADEREX.Eclipse.Services.Backup;

/// <summary>
/// Configures and triggers RavenDB server backups and tracks their status.
/// </summary>
public interface IRavenDbBackupManager
{
    /// <summary>
    /// Sets up the backup configuration on the RavenDB server if it is not already in place.
    /// </summary>
    Task EnsureConfiguredAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Reads the latest backup status from the server.
    /// </summary>
    Task RefreshStatusAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Trigger a full backup on the RavenDB server.
    ///
    /// Returns <c>true</c> when the backup was triggered — caller should treat this as
    /// "backup is imminent, refresh status".
    /// </summary>
    Task<bool> TriggerFullBackupAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Wait until the last full backup differs from
    /// <paramref name="previousLastFullBackup"/>, indicating a fresh full backup
    /// finished, or until <paramref name="timeout"/> elapses. Returns <c>true</c> if
    /// the new backup arrived in time.
    /// </summary>
    Task<bool> WaitForBackupCompletionAsync(DateTime? previousLastFullBackup, TimeSpan timeout, CancellationToken cancellationToken);
}
