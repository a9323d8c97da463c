/*
 * Keeps one RavenDB backup task matched to the backup configuration and copies its health into the
 * backup status. EnsureConfiguredAsync creates or updates the task and saves the task id RavenDB
 * returns into the configuration. The status, trigger and wait methods address the task by that
 * id. TriggerFullBackupAsync runs EnsureConfiguredAsync first, and callers that want to block
 * should read LastFullBackup before triggering and pass it to WaitForBackupCompletionAsync. All
 * methods share a DocumentStore that GetOrOpenStoreAsync opens under a semaphore and rebuilds when
 * its URL or database changes. Most RavenDB failures are logged and end in a status entry or a
 * false result, not an exception.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using DRADEREX.Eclipse.Services.Telemetry;
using Raven.Client.Documents;
using Raven.Client.Documents.Operations.Backups;

namespace DRADEREX.Eclipse.Services.Backup;

public class RavenDbBackupManager : IRavenDbBackupManager, IAsyncDisposable
{
    private const string BackupTaskName = "Supervisor-Managed-Backup";

    private readonly ILogger<RavenDbBackupManager> _logger;
    private readonly IBackupService _backupService;
    private readonly IServerConfigReader _serverConfigReader;

    /// <summary>
    /// The cached store plus the URL and database it was opened with. GetOrOpenStoreAsync compares
    /// these on each call to decide whether the store can be reused, and DisposeStoreAsync clears
    /// all three together.
    /// </summary>
    private IDocumentStore? _store;
    private string? _storeUrl;
    private string? _storeDatabase;
    /// <summary>
    /// Lets one caller at a time into GetOrOpenStoreAsync so concurrent calls cannot each open a
    /// store. It is released before the store is used, so callers then share the returned store
    /// concurrently.
    /// </summary>
    private readonly SemaphoreSlim _storeLock = new(1, 1);

    public RavenDbBackupManager(
        ILogger<RavenDbBackupManager> logger,
        IBackupService backupService,
        IServerConfigReader serverConfigReader)
    {
        _logger = logger;
        _backupService = backupService;
        _serverConfigReader = serverConfigReader;
    }

    /// <summary>
    /// Does nothing when RavenDB backup is disabled. On success only LastError is cleared, so
    /// IsHealthy keeps whatever RefreshStatusAsync last set; an unreachable store or any failure
    /// sets IsHealthy false with the message.
    /// </summary>
    public async Task EnsureConfiguredAsync(CancellationToken cancellationToken)
    {
        var config = _backupService.Configuration;
        if (!config.RavenDb.Enabled)
        {
            _logger.LogDebug("RavenDB backup disabled in config; skipping ensure");
            return;
        }

        var store = await GetOrOpenStoreAsync();
        if (store is null)
        {
            MarkRavenStatus(false, "RavenDB is unreachable");
            return;
        }

        try
        {
            // Create the folder and widen its ACL before RavenDB is asked to write
            // into it, so the service account performing the write can reach it.
            var localFolder = Path.Combine(config.LocalBackupPath, "ravendb");
            Directory.CreateDirectory(localFolder);
            TryGrantAuthenticatedUsersWrite(localFolder);

            // With a stored id the request edits that existing task. Without one, TaskId keeps its
            // default, RavenDB creates a new task, and its id comes back in the response.
            var periodicConfig = BuildPeriodicBackupConfiguration(config, localFolder);
            if (config.RavenDb.RavenTaskId.HasValue)
            {
                periodicConfig.TaskId = config.RavenDb.RavenTaskId.Value;
            }

            var response = await store.Maintenance.SendAsync(
                new UpdatePeriodicBackupOperation(periodicConfig),
                cancellationToken);

            // Always trust the result's taskId — RavenDB may have assigned a new one
            if (response.TaskId != config.RavenDb.RavenTaskId)
            {
                _logger.LogInformation(
                    "RavenDB periodic backup task id updated: {OldId} -> {NewId}",
                    config.RavenDb.RavenTaskId, response.TaskId);
                // Saved so later calls send the same id. Example: stored id null and response
                // TaskId 7, so 7 is written and the configuration persisted; next time TaskId 7 is
                // sent, and if 7 comes back nothing is saved.
                config.RavenDb.RavenTaskId = response.TaskId;
                await _backupService.UpdateConfigurationAsync(config, cancellationToken);
            }

            _backupService.Status.RavenDb.LastError = null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to configure RavenDB periodic backup task");
            MarkRavenStatus(false, ex.Message);
        }
    }

    /// <summary>
    /// Returns without touching status when backup is disabled or no task id has been saved yet, as
    /// before EnsureConfiguredAsync first succeeds.
    /// </summary>
    public async Task RefreshStatusAsync(CancellationToken cancellationToken)
    {
        var config = _backupService.Configuration;
        if (!config.RavenDb.Enabled || config.RavenDb.RavenTaskId is null)
        {
            return;
        }

        var store = await GetOrOpenStoreAsync();
        if (store is null)
        {
            MarkRavenStatus(false, "RavenDB is unreachable");
            return;
        }

        try
        {
            var response = await store.Maintenance.SendAsync(
                new GetPeriodicBackupStatusOperation(config.RavenDb.RavenTaskId.Value),
                cancellationToken);

            var status = response?.Status;
            var ravenStatus = _backupService.Status.RavenDb;

            if (status is null)
            {
                // A periodic backup task without a status yet is treated as healthy.
                ravenStatus.IsHealthy = true;
                ravenStatus.LastError = null;
                return;
            }

            ravenStatus.LastFullBackup = status.LastFullBackup;
            ravenStatus.LastIncrementalBackup = status.LastIncrementalBackup;
            // Healthy means no exception text. An Error whose Exception is null or empty still
            // counts as healthy, and LastError then takes that null or empty value.
            ravenStatus.IsHealthy = string.IsNullOrEmpty(status.Error?.Exception);
            ravenStatus.LastError = status.Error?.Exception;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to read RavenDB backup status");
            MarkRavenStatus(false, ex.Message);
        }
    }

    /// <summary>
    /// Returns true once RavenDB accepts the start request, not when the backup finishes;
    /// completion is reported by WaitForBackupCompletionAsync.
    /// </summary>
    public async Task<bool> TriggerFullBackupAsync(CancellationToken cancellationToken)
    {
        var config = _backupService.Configuration;
        if (!config.RavenDb.Enabled)
        {
            _logger.LogDebug("Cannot trigger: RavenDB backup disabled");
            return false;
        }

        await EnsureConfiguredAsync(cancellationToken);

        // The id is read after EnsureConfiguredAsync because it may just have assigned one. Ensure
        // does not throw, so if no id was ever saved the trigger gives up here.
        if (_backupService.Configuration.RavenDb.RavenTaskId is not { } taskId)
        {
            return false;
        }

        var store = await GetOrOpenStoreAsync();
        if (store is null)
        {
            return false;
        }

        try
        {
            await store.Maintenance.SendAsync(
                new StartBackupOperation(isFullBackup: true, taskId),
                cancellationToken);
            _logger.LogInformation("Triggered RavenDB full backup (taskId={TaskId})", taskId);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to trigger RavenDB full backup");
            MarkRavenStatus(false, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Polls every two seconds until LastFullBackup moves past previousLastFullBackup. Example:
    /// previous 10:00 and status 10:00 keeps polling, while status 10:05 returns true. With
    /// previous null, any recorded full backup counts at once, even an old one. Returns true
    /// straight away when backup is disabled, and false with no task id, no store, a reported error
    /// or a timeout.
    /// </summary>
    public async Task<bool> WaitForBackupCompletionAsync(
        DateTime? previousLastFullBackup,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        var config = _backupService.Configuration;
        if (!config.RavenDb.Enabled)
        {
            return true;
        }

        if (config.RavenDb.RavenTaskId is not { } taskId)
        {
            return false;
        }

        var store = await GetOrOpenStoreAsync();
        if (store is null)
        {
            return false;
        }

        // The deadline is checked only before each poll, and the delay may run past it. Example: a
        // 5 second timeout polls at about 0, 2 and 4 seconds, then waits until about 6 seconds
        // before the loop ends.
        var deadline = DateTime.UtcNow + timeout;
        var pollInterval = TimeSpan.FromSeconds(2);

        while (DateTime.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                var response = await store.Maintenance.SendAsync(
                    new GetPeriodicBackupStatusOperation(taskId),
                    cancellationToken);

                var status = response?.Status;
                var backupError = status?.Error?.Exception;
                // An error reported by RavenDB ends the wait at once, while exceptions from the
                // poll itself are retried below.
                if (!string.IsNullOrEmpty(backupError))
                {
                    _logger.LogWarning("RavenDB reported backup error while waiting: {Error}", backupError);
                    return false;
                }

                if (status?.LastFullBackup is { } lastFull &&
                    (previousLastFullBackup is null || lastFull > previousLastFullBackup.Value))
                {
                    _logger.LogInformation("RavenDB backup completed at {CompletedAt}", status.LastFullBackup);
                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error polling RavenDB backup status; will retry");
            }

            await Task.Delay(pollInterval, cancellationToken);
        }

        _logger.LogWarning(
            "Timed out after {Timeout} waiting for RavenDB backup to complete; cloud upload will catch it on the next cycle",
            timeout);
        return false;
    }

    /// <summary>
    /// The task writes only to the local folder. The incremental frequency is null when no
    /// incremental schedule is set. Retention is at least one day: RetentionDays 0 or -3 gives one
    /// day, and 14 gives fourteen.
    /// </summary>
    private static PeriodicBackupConfiguration BuildPeriodicBackupConfiguration(
        BackupConfiguration config,
        string localFolder)
    {
        return new PeriodicBackupConfiguration
        {
            Name = BackupTaskName,
            Disabled = false,
            BackupType = BackupType.Backup,
            LocalSettings = new LocalSettings { FolderPath = localFolder },

            FullBackupFrequency = config.Schedule.ToFullCronExpression(),
            IncrementalBackupFrequency = config.RavenDb.IncrementalSchedule?.ToFullCronExpression(),

            RetentionPolicy = new RetentionPolicy
            {
                MinimumBackupAgeToKeep = TimeSpan.FromDays(Math.Max(1, config.RetentionDays))
            }
        };
    }

    /// <summary>
    /// Does nothing off Windows. On Windows a failure is only logged, so EnsureConfiguredAsync
    /// still configures the task.
    /// </summary>
    private void TryGrantAuthenticatedUsersWrite(string folder)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            var info = new DirectoryInfo(folder);
            var acl = info.GetAccessControl();
            var sid = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
            // Any account may create its backups in the folder itself; what it creates there is
            // open to its creator alone, so no other user can read or delete those backups.
            var rule = new FileSystemAccessRule(
                sid,
                FileSystemRights.CreateFiles | FileSystemRights.AppendData | FileSystemRights.WriteExtendedAttributes | FileSystemRights.WriteAttributes | FileSystemRights.ListDirectory | FileSystemRights.ReadAttributes | FileSystemRights.ReadExtendedAttributes | FileSystemRights.ReadPermissions | FileSystemRights.Synchronize | FileSystemRights.ExecuteFile,
                InheritanceFlags.None,
                PropagationFlags.None,
                AccessControlType.Allow);
            // Using ModifyAccessRule with Add merges these rights into an existing matching Allow
            // entry for the same SID instead of adding a second entry.
            acl.ModifyAccessRule(AccessControlModification.Add, rule, out _);
            // InheritOnly with container and object inheritance keeps this entry off the folder
            // itself. New files and subfolders inherit it as full control for the account that
            // created them.
            acl.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.CreatorOwnerSid, null),
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.InheritOnly,
                AccessControlType.Allow));
            info.SetAccessControl(acl);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Failed to widen ACL on {Folder}; RavenDB may not be able to write backups if its service account lacks permission",
                folder);
        }
    }

    /// <summary>
    /// Overwrites both fields of the RavenDB status; every caller in this class passes false with
    /// an error message.
    /// </summary>
    private void MarkRavenStatus(bool isHealthy, string error)
    {
        var ravenStatus = _backupService.Status.RavenDb;
        ravenStatus.IsHealthy = isHealthy;
        ravenStatus.LastError = error;
    }

    /// <summary>
    /// Reads the server config on every call. A missing URL or database disposes any cached store
    /// and returns null, and a changed one replaces the store. An Initialize failure disposes the
    /// new store and returns null with _store still unset, so the next call tries again.
    /// </summary>
    private async Task<IDocumentStore?> GetOrOpenStoreAsync()
    {
        await _storeLock.WaitAsync();
        try
        {
            var serverConfig = await _serverConfigReader.ReadServerConfigAsync();
            if (serverConfig is null ||
                string.IsNullOrWhiteSpace(serverConfig.RavenUrl) ||
                string.IsNullOrWhiteSpace(serverConfig.RavenDatabase))
            {
                _logger.LogDebug("ServerConfig.json missing or incomplete; cannot open RavenDB store");
                await DisposeStoreAsync();
                return null;
            }

            // Recreate the store whenever the configured URL/database changes
            if (_store is not null &&
                (_storeUrl != serverConfig.RavenUrl || _storeDatabase != serverConfig.RavenDatabase))
            {
                _logger.LogInformation("RavenDB connection details changed; recreating DocumentStore");
                await DisposeStoreAsync();
            }

            if (_store is null)
            {
                var store = new DocumentStore
                {
                    Urls = [serverConfig.RavenUrl],
                    Database = serverConfig.RavenDatabase
                };

                try
                {
                    store.Initialize();
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to initialize RavenDB DocumentStore at {Url}", serverConfig.RavenUrl);
                    store.Dispose();
                    return null;
                }

                _store = store;
                _storeUrl = serverConfig.RavenUrl;
                _storeDatabase = serverConfig.RavenDatabase;
            }

            return _store;
        }
        finally
        {
            _storeLock.Release();
        }
    }

    /// <summary>
    /// Disposes synchronously and returns a completed task. The fields are cleared even when
    /// Dispose throws, so the next GetOrOpenStoreAsync opens a fresh store.
    /// </summary>
    private Task DisposeStoreAsync()
    {
        try
        {
            _store?.Dispose();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error disposing RavenDB DocumentStore");
        }

        _store = null;
        _storeUrl = null;
        _storeDatabase = null;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Disposes the store, then the semaphore. No method may be called afterwards, since
    /// GetOrOpenStoreAsync would wait on the disposed semaphore.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await DisposeStoreAsync();
        _storeLock.Dispose();
    }
}
