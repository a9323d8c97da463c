/*
 * Runs a background loop that sleeps until the next scheduled time and then performs a backup
 * cycle, and also offers an on-demand trigger. A configuration change cancels the current wait
 * through a replaceable token source, so the loop works out the next run again from the new
 * settings. A one-slot semaphore makes cycles run one at a time, whether the loop or
 * TriggerNowAsync starts them.
 */
namespace DRADEREX.Eclipse.Services.Backup;

/// <summary>
/// Runs the backup cycle at Schedule.NextRunUtc while backups are enabled, waiting again from the
/// new settings whenever the configuration changes. A cycle: RavenDB periodic backup ensured and a
/// full backup run and awaited, Classic files backed up, new files uploaded, old backups removed,
/// then the overall health worked out and the status saved.
/// </summary>
public class BackupSchedulerService : BackgroundService
{
    /// <summary>
    /// Passed as the time limit for waiting on the RavenDB full backup.
    /// </summary>
    private static readonly TimeSpan RavenBackupTimeout = TimeSpan.FromMinutes(5);

    private readonly ILogger<BackupSchedulerService> _logger;
    private readonly IBackupService _backupService;
    private readonly IRavenDbBackupManager _ravenDbManager;
    private readonly IClassicBackupManager _classicManager;
    private readonly ICloudUploadManager _cloudUploadManager;
    private readonly IBackupRetentionManager _retentionManager;
    private readonly SemaphoreSlim _cycleLock = new(1, 1);
    /// <summary>
    /// Replaced at the start of every loop pass; the ConfigurationChanged handler cancels whichever
    /// source is current, which ends that pass's delay.
    /// </summary>
    private CancellationTokenSource _wait = new();

    public BackupSchedulerService(
        ILogger<BackupSchedulerService> logger,
        IBackupService backupService,
        IRavenDbBackupManager ravenDbManager,
        IClassicBackupManager classicManager,
        ICloudUploadManager cloudUploadManager,
        IBackupRetentionManager retentionManager)
    {
        _logger = logger;
        _backupService = backupService;
        _ravenDbManager = ravenDbManager;
        _classicManager = classicManager;
        _cloudUploadManager = cloudUploadManager;
        _retentionManager = retentionManager;
        // The lambda reads _wait when the event fires, so it cancels the latest source, not the
        // one that existed at construction.
        _backupService.ConfigurationChanged += (_, _) => _wait.Cancel();
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await _backupService.InitializeAsync(stoppingToken);
        while (!stoppingToken.IsCancellationRequested)
        {
            // Linking to stoppingToken lets one token end the delay on either shutdown or a
            // configuration change; the catch clauses then tell the two apart.
            _wait = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
            var config = _backupService.Configuration;
            var next = config.Schedule.NextRunUtc(DateTime.UtcNow);
            _backupService.Status.RavenDb.NextScheduledBackup = config.Enabled ? next : null;
            try
            {
                var delay = next - DateTime.UtcNow;
                // A due time already past gives zero delay, so a missed run starts at once; when
                // backups are disabled the wait is infinite and only a configuration change or
                // shutdown ends it.
                await Task.Delay(config.Enabled ? (delay > TimeSpan.Zero ? delay : TimeSpan.Zero) : Timeout.InfiniteTimeSpan, _wait.Token);
                await TriggerNowAsync(stoppingToken);
            }
            catch (OperationCanceledException) when (!stoppingToken.IsCancellationRequested)
            {
                // A cancellation while the host is not stopping is treated as a configuration
                // change, so the loop goes round and reschedules.
                _logger.LogInformation("Backup configuration changed; rescheduling");
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                // Any other failure is logged and the loop goes on to the next scheduled run.
                _logger.LogError(ex, "Scheduled backup cycle failed");
            }
        }
    }

    /// <summary>
    /// Runs one whole cycle now; a cycle already running is waited for first.
    /// </summary>
    public async Task TriggerNowAsync(CancellationToken cancellationToken = default)
    {
        await _backupService.InitializeAsync(cancellationToken);
        // The lock makes a manual trigger and the scheduled cycle run one after the other, never
        // together.
        await _cycleLock.WaitAsync(cancellationToken);
        try
        {
            var config = _backupService.Configuration;
            var status = _backupService.Status;
            _logger.LogInformation("Backup cycle starting");
            if (config.RavenDb.Enabled)
            {
                await _ravenDbManager.EnsureConfiguredAsync(cancellationToken);
                // LastFullBackup is read before the trigger, so the wait is given the time as it
                // stood before this backup.
                var previous = status.RavenDb.LastFullBackup;
                if (await _ravenDbManager.TriggerFullBackupAsync(cancellationToken))
                {
                    await _ravenDbManager.WaitForBackupCompletionAsync(previous, RavenBackupTimeout, cancellationToken);
                }

                await _ravenDbManager.RefreshStatusAsync(cancellationToken);
            }

            await _classicManager.RunBackupAsync(cancellationToken);
            await _cloudUploadManager.RunUploadAsync(cancellationToken);
            await _retentionManager.RunRetentionAsync(cancellationToken);

            // Health combines only the enabled parts: RavenDB healthy and Classic unhealthy gives
            // Warning, both unhealthy gives Error, and nothing enabled gives Unknown.
            var parts = new List<bool>();
            if (config.RavenDb.Enabled) parts.Add(status.RavenDb.IsHealthy);
            if (config.Classic.Enabled) parts.Add(status.Classic.IsHealthy);
            if (config.CloudUpload.Enabled && config.CloudUpload.StorageMode != AzureStorageMode.None) parts.Add(status.CloudUpload.IsHealthy);
            status.OverallHealth = parts.Count == 0 ? BackupHealth.Unknown
                : parts.All(p => p) ? BackupHealth.Healthy
                : parts.Any(p => p) ? BackupHealth.Warning
                : BackupHealth.Error;
            status.LastChecked = DateTime.UtcNow;
            // Status is saved only when the whole cycle completes; an exception from an earlier
            // step skips the save, but the lock is still released.
            await _backupService.SaveStatusAsync(cancellationToken);
            _logger.LogInformation("Backup cycle finished: {Health}", status.OverallHealth);
        }
        finally
        {
            _cycleLock.Release();
        }
    }
}
