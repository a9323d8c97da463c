namespace DRADEREX.Eclipse.Services.Backup;

/// <summary>
/// Holds the backup configuration and status, and persists classic backup and cloud upload state
/// between runs.
/// </summary>
public interface IBackupService
{
    BackupConfiguration Configuration { get; }
    BackupStatus Status { get; }
    Task InitializeAsync(CancellationToken cancellationToken = default);
    Task UpdateConfigurationAsync(BackupConfiguration configuration, CancellationToken cancellationToken = default);
    Task SaveStatusAsync(CancellationToken cancellationToken = default);
    Task<ClassicBackupState> LoadClassicStateAsync();
    Task SaveClassicStateAsync(ClassicBackupState state, CancellationToken cancellationToken = default);

    /// <summary>
    /// Load the durable cloud-upload state. Returns a fresh empty state when nothing has
    /// been persisted yet.
    /// </summary>
    Task<UploadState> LoadUploadStateAsync();

    /// <summary>Persist the durable cloud-upload state.</summary>
    Task SaveUploadStateAsync(UploadState state, CancellationToken cancellationToken = default);

    /// <summary>
    /// Raised when the configuration changes, so listeners can pick up the new settings.
    /// </summary>
    event EventHandler? ConfigurationChanged;
}
