/*
 * Builds the Supervisor's status report from system metrics, the disk holding the state directory,
 * server config, every registered workload, recovery pause and backup state, and sends it to the
 * portal. The background loop sends once at start, then again whenever a state-change signal
 * arrives or the report interval passes, whichever comes first. Workload status events from the
 * notification service queue significant events and raise the signal; restart events only queue.
 * Queued events are removed only after a send succeeds, so a failed report carries them again next
 * time.
 */
using DRADEREX.Eclipse.Configuration;
using DRADEREX.Eclipse.Models;
using DRADEREX.Eclipse.Models.Telemetry;
using DRADEREX.Eclipse.Services.Backup;
using DRADEREX.Eclipse.Services.Licensing;
using Microsoft.Extensions.Options;

namespace DRADEREX.Eclipse.Services.Telemetry;

/// <summary>
/// Sends the Supervisor's status report to the portal at start, every <see cref="ReportInterval"/>
/// and promptly after <see cref="NotifyStateChange"/>, which every workload status change calls.
/// Starts, failures and restarts of workloads, and the events added through
/// <see cref="AddSignificantEvent"/>, go out with the next report that the portal takes.
/// </summary>
public class PortalReportingService : BackgroundService, IPortalReportingService
{
    /// <summary>
    /// Longest wait between reports when no state change arrives.
    /// </summary>
    public static readonly TimeSpan ReportInterval = TimeSpan.FromMinutes(5);

    private readonly ILogger<PortalReportingService> _logger;
    private readonly IPortalApiClient _portalApiClient;
    private readonly IWorkloadRegistry _workloadRegistry;
    private readonly IDiagnosticsService _diagnosticsService;
    private readonly IBackupService _backupService;
    private readonly IRecoveryPauseService _recoveryPauseService;
    private readonly IServerConfigReader _serverConfigReader;
    private readonly IOptionsMonitor<SupervisorConfiguration> _configuration;
    /// <summary>
    /// Guarded by locking the list itself; filled by event handlers and drained after each
    /// successful send.
    /// </summary>
    private readonly List<SignificantEvent> _pendingEvents = new();
    /// <summary>
    /// Holds at most one pending signal (max count 1), so any number of changes between reports
    /// trigger a single extra report.
    /// </summary>
    private readonly SemaphoreSlim _stateChanged = new(0, 1);

    public PortalReportingService(
        ILogger<PortalReportingService> logger,
        IPortalApiClient portalApiClient,
        IWorkloadRegistry workloadRegistry,
        IDiagnosticsService diagnosticsService,
        IBackupService backupService,
        IRecoveryPauseService recoveryPauseService,
        IServerConfigReader serverConfigReader,
        IOptionsMonitor<SupervisorConfiguration> configuration,
        IWorkloadStateNotificationService notifications)
    {
        _logger = logger;
        _portalApiClient = portalApiClient;
        _workloadRegistry = workloadRegistry;
        _diagnosticsService = diagnosticsService;
        _backupService = backupService;
        _recoveryPauseService = recoveryPauseService;
        _serverConfigReader = serverConfigReader;
        _configuration = configuration;
        // Running and Failed also queue Started or Failed events; every status change wakes the
        // loop.
        notifications.WorkloadStatusChanged += (id, status) =>
        {
            if (status is WorkloadStatus.Running or WorkloadStatus.Failed)
                AddSignificantEvent(new SignificantEvent { EventType = status == WorkloadStatus.Running ? "Started" : "Failed", WorkloadId = id, Message = $"Workload {id} is {status}" });
            NotifyStateChange(id);
        };
        // Restarts queue an event but do not wake the loop, so they go out with the next report.
        notifications.WorkloadRestarted += (id, attempt) =>
            AddSignificantEvent(new SignificantEvent { EventType = "Restarted", WorkloadId = id, Message = $"Workload {id} restart attempt {attempt}" });
    }

    public void NotifyStateChange(string workloadId)
    {
        _logger.LogDebug("Workload {WorkloadId} changed state; reporting to the portal", workloadId);
        // One pending signal is enough: the next report carries every change up to then.
        lock (_stateChanged)
        {
            // Releasing a full SemaphoreSlim throws SemaphoreFullException, so the count check and
            // release share a lock to keep two callers from both releasing.
            if (_stateChanged.CurrentCount == 0) _stateChanged.Release();
        }
    }

    public void AddSignificantEvent(SignificantEvent evt)
    {
        lock (_pendingEvents)
        {
            _pendingEvents.Add(evt);
        }
    }

    /// <summary>
    /// Works on a snapshot of the queue: if sending throws, nothing is removed and the same events
    /// are sent again.
    /// </summary>
    public async Task SendStatusReportAsync(CancellationToken cancellationToken = default)
    {
        List<SignificantEvent> events;
        lock (_pendingEvents)
        {
            events = _pendingEvents.ToList();
        }

        await _portalApiClient.SendStatusReportAsync(await BuildReportAsync(events, cancellationToken), cancellationToken);
        lock (_pendingEvents)
        {
            // Removes only the snapshot's events from the front; with 3 sent and 2 added during
            // the send, those 2 stay queued for the next report.
            _pendingEvents.RemoveRange(0, events.Count);
        }

        _logger.LogDebug("Status report with {EventCount} events sent to the portal", events.Count);
    }

    /// <summary>
    /// Each pass sends, then waits; a send failure is logged and the loop carries on to the wait.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await SendStatusReportAsync(stoppingToken);
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                _logger.LogWarning("Status report to the portal failed: {Error}", ex.Message);
            }

            try
            {
                // Returns early when signalled and consumes the signal; a timeout returns false,
                // and both lead to the next send.
                await _stateChanged.WaitAsync(ReportInterval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // Stopping the host ends the loop here rather than through an exception.
                return;
            }
        }
    }

    private async Task<SupervisorStatusReport> BuildReportAsync(List<SignificantEvent> events, CancellationToken cancellationToken)
    {
        var system = await _diagnosticsService.GetSystemInfoAsync();
        // Disk figures come from the drive that holds the state directory, found from the full
        // path's root.
        var disk = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(_configuration.CurrentValue.StateDirectory))!);
        var serverConfig = await _serverConfigReader.ReadServerConfigAsync();
        var workloads = _workloadRegistry.GetWorkloads().Select(BuildWorkloadReport).ToList();
        var pause = _recoveryPauseService.GetPauseInfo();
        // Awaited before every report, so Status and Configuration are read only after it
        // completes.
        await _backupService.InitializeAsync(cancellationToken);
        var backup = _backupService.Status;
        var backupConfig = _backupService.Configuration;

        // Health is judged in order: no workloads gives Unknown, any Failed gives Unhealthy, any
        // failing health check gives Degraded, else Healthy; workloads without a health check
        // don't affect it. Disk sizes use integer division by 1,048,576, so 10,737,418,240 bytes
        // gives 10240 MB and any remainder is dropped. LastError is the first non-null of the
        // RavenDB, Classic and cloud upload errors.
        return new SupervisorStatusReport
        {
            SupervisorId = Environment.MachineName,
            ServerId = serverConfig?.ServerId,
            RavenDatabase = serverConfig?.RavenDatabase,
            System = new SystemMetrics
            {
                StartTime = system.StartTime,
                Uptime = system.Uptime,
                ProcessorCount = system.ProcessorCount,
                TotalMemoryMB = system.TotalMemoryMB,
                UsedMemoryMB = system.TotalMemoryMB - system.AvailableMemoryMB,
                CpuUsagePercent = system.CpuUsagePercent,
                DiskSpaceAvailableMB = disk.AvailableFreeSpace / (1024 * 1024),
                DiskSpaceUsedMB = (disk.TotalSize - disk.TotalFreeSpace) / (1024 * 1024),
                SupervisorVersion = system.SupervisorVersion,
                OSDescription = system.OSDescription
            },
            OverallHealth = workloads.Count == 0 ? SupervisorHealthStatus.Unknown
                : workloads.Any(w => w.Status == WorkloadStatus.Failed) ? SupervisorHealthStatus.Unhealthy
                : workloads.Any(w => w.HealthCheck?.IsHealthy == false) ? SupervisorHealthStatus.Degraded
                : SupervisorHealthStatus.Healthy,
            Workloads = workloads,
            RecentEvents = events,
            RecoveryPause = new RecoveryPauseStatus
            {
                IsPaused = pause.IsPaused,
                PausedUntil = pause.PausedUntil,
                Reason = pause.Reason,
                RestartsSkipped = _recoveryPauseService.RestartsSkipped,
                Source = pause.Source.ToString(),
                SetAt = pause.SetAt
            },
            Backup = new BackupStatusSummary
            {
                LastRavenBackup = backup.RavenDb.LastFullBackup,
                LastRavenIncremental = backup.RavenDb.LastIncrementalBackup,
                LastClassicBackup = backup.Classic.LastBackup,
                LastCloudUpload = backup.CloudUpload.LastUpload,
                PendingUploads = backup.CloudUpload.PendingUploads,
                LastError = backup.RavenDb.LastError ?? backup.Classic.LastError ?? backup.CloudUpload.LastError,
                Health = backup.OverallHealth.ToString(),
                Enabled = backupConfig.Enabled,
                FullSchedule = backupConfig.Schedule.ToString(),
                IncrementalSchedule = backupConfig.RavenDb.IncrementalSchedule?.ToString(),
                CloudStorageMode = backupConfig.CloudUpload.StorageMode.ToString(),
                RavenBackupSizeBytes = backup.RavenDb.BackupSizeBytes,
                ClassicBackupSizeBytes = backup.Classic.BackupSizeBytes,
                CloudTotalUploadedBytes = backup.CloudUpload.TotalUploadedBytes
            }
        };
    }

    private WorkloadStatusReport BuildWorkloadReport(WorkloadDefinition workload)
    {
        var state = _workloadRegistry.GetWorkloadState(workload.Id);
        var running = state.Status == WorkloadStatus.Running;
        var check = state.LastHealthCheck;
        // StartTime and Uptime are set only while Running; Version falls back to DetectedVersion;
        // the health check block appears only when the workload defines a check; a dependency
        // counts as satisfied only when it is Running.
        return new WorkloadStatusReport
        {
            WorkloadId = workload.Id,
            Name = workload.Name,
            Type = workload.Type,
            UpdateMode = workload.UpdateMode,
            Status = state.Status,
            Version = state.Version ?? state.DetectedVersion,
            StartTime = running ? state.StartTime : null,
            Uptime = running ? DateTime.UtcNow - state.StartTime : null,
            ProcessId = state.ProcessId,
            HealthCheck = workload.HealthCheck == null ? null : new HealthCheckReport
            {
                IsHealthy = check.IsHealthy,
                LastCheckTime = check.CheckTime,
                ResponseTimeMs = check.ResponseTimeMs,
                ConsecutiveFailures = state.ConsecutiveHealthCheckFailures,
                LastFailureReason = check.ErrorMessage,
                HealthStatus = check.HealthStatus ?? "Unknown",
                IsRecoverable = check.IsRecoverable,
                FailureReason = check.FailureReason,
                FailedDependency = check.FailedDependency
            },
            RestartInfo = new RestartInfo { RestartCount = state.RestartAttempts },
            Dependencies = workload.DependsOn.Select(id => new DependencyStatus
            {
                DependencyId = id,
                Status = _workloadRegistry.GetWorkloadState(id).Status,
                IsSatisfied = _workloadRegistry.GetWorkloadState(id).Status == WorkloadStatus.Running
            }).ToList(),
            LastError = state.LastError
        };
    }
}
