/*
 * Runs a demo loop in the background. Once the host reports it has started, one cycle updates
 * every workload in place and waits for the enabled ones to become healthy. After that, the loop
 * sleeps and checks for updates at the configured interval, applying them when any workload has
 * one. The manual cycle and the periodic check share a single-slot semaphore, so they never run at
 * once; a caller that finds it taken returns at once instead of queueing. All progress is written
 * to one Status object that callers read while the loop runs.
 */
using DRADEREX.Eclipse.Configuration;
using DRADEREX.Eclipse.Models;
using DRADEREX.Eclipse.Updates;
using Microsoft.Extensions.Options;

namespace DRADEREX.Eclipse.Services.Demo;

/// <summary>
/// What the demo is doing, and when its last cycle ran.
/// </summary>
public class DemoModeStatus
{
    /// <summary>
    /// The phase is serialised as its name rather than its number.
    /// </summary>
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
    public DemoPhase Phase { get; set; } = DemoPhase.Idle;
    /// <summary>
    /// Set only by RunDemoCycleAsync; periodic update checks leave it alone.
    /// </summary>
    public DateTime? CycleStartedAt { get; set; }
    /// <summary>
    /// Set only when a cycle ends outside the Error phase, so after a failed cycle it still holds
    /// the previous success time.
    /// </summary>
    public DateTime? CycleCompletedAt { get; set; }
    /// <summary>
    /// Counts only RunDemoCycleAsync cycles that did not end in Error; updates applied by the
    /// periodic check are not counted.
    /// </summary>
    public int CompletedCycles { get; set; }
    /// <summary>
    /// Cleared at the start of each cycle and set by Fail, which a failed periodic update also
    /// reaches.
    /// </summary>
    public string? LastError { get; set; }
}

/// <summary>
/// Runs the Supervisor as a demo (Supervisor:Demo:Enabled): a cycle brings every workload up to
/// date and waits until all enabled workloads are healthy; then the demo watches for updates
/// every Demo:UpdateCheckIntervalMinutes and applies them.
/// </summary>
public class DemoModeService : BackgroundService
{
    private readonly ILogger<DemoModeService> _logger;
    private readonly IWorkloadUpdateService _updateService;
    private readonly IWorkloadRegistry _workloadRegistry;
    private readonly IOptionsMonitor<SupervisorConfiguration> _configuration;
    private readonly IHostApplicationLifetime _lifetime;
    /// <summary>
    /// Capacity of one, shared by RunDemoCycleAsync and WatchForUpdatesAsync so a cycle and an
    /// update check never overlap.
    /// </summary>
    private readonly SemaphoreSlim _cycleLock = new(1, 1);

    public DemoModeService(
        ILogger<DemoModeService> logger,
        IWorkloadUpdateService updateService,
        IWorkloadRegistry workloadRegistry,
        IOptionsMonitor<SupervisorConfiguration> configuration,
        IHostApplicationLifetime lifetime)
    {
        _lifetime = lifetime;
        _logger = logger;
        _updateService = updateService;
        _workloadRegistry = workloadRegistry;
        _configuration = configuration;
    }

    /// <summary>
    /// One shared instance mutated in place, so readers see live values rather than a snapshot.
    /// </summary>
    public DemoModeStatus Status { get; } = new();

    /// <summary>
    /// Read on every access, so changed settings apply to the next delay or timeout; a missing Demo
    /// section falls back to a default DemoConfiguration.
    /// </summary>
    private DemoConfiguration Demo => _configuration.CurrentValue.Demo ?? new DemoConfiguration();

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // The first cycle waits for the start, by which the Supervisor has loaded the workloads.
            var started = new TaskCompletionSource();
            // ApplicationStarted is a cancellation token that fires once the host has started.
            // Registering after it has fired runs the callback at once, so the wait also completes
            // when this service starts late.
            using (_lifetime.ApplicationStarted.Register(started.SetResult))
            {
                // A shutdown before the start cancels this wait; the resulting
                // OperationCanceledException ends the method through the catch below.
                await started.Task.WaitAsync(stoppingToken);
            }

            await RunDemoCycleAsync(stoppingToken);
            while (!stoppingToken.IsCancellationRequested)
            {
                // Intervals below one minute are raised to one, so a setting of 0 waits one
                // minute.
                await Task.Delay(TimeSpan.FromMinutes(Math.Max(1, Demo.UpdateCheckIntervalMinutes)), stoppingToken);
                await WatchForUpdatesAsync(stoppingToken);
            }
        }
        catch (OperationCanceledException)
        {
            // Shutdown.
        }
    }

    /// <summary>
    /// One cycle: Initializing while the workloads are updated, then Running once all enabled
    /// workloads are healthy, or Error. A cycle that is already running is not started again.
    /// </summary>
    public async Task RunDemoCycleAsync(CancellationToken cancellationToken)
    {
        // A zero timeout makes this a try-lock: false means a cycle or update check already holds
        // it.
        if (!await _cycleLock.WaitAsync(0, cancellationToken))
        {
            _logger.LogInformation("A demo cycle is already running");
            return;
        }

        try
        {
            Status.CycleStartedAt = DateTime.UtcNow;
            Status.LastError = null;
            // Failure is reported only through Status.Phase becoming Error, since
            // ApplyUpdatesAsync throws nothing but cancellation.
            await ApplyUpdatesAsync(DemoPhase.Initializing, cancellationToken);
            if (Status.Phase != DemoPhase.Error)
            {
                Status.CycleCompletedAt = DateTime.UtcNow;
                Status.CompletedCycles++;
            }
        }
        finally
        {
            // Released in finally so a cancelled cycle does not lock out every later check.
            _cycleLock.Release();
        }
    }

    /// <summary>
    /// WatchingForUpdates while it checks; an update found is applied in the Updating phase.
    /// </summary>
    private async Task WatchForUpdatesAsync(CancellationToken cancellationToken)
    {
        // Skips this check silently while a cycle runs; the next try comes after the next delay.
        if (!await _cycleLock.WaitAsync(0, cancellationToken)) return;
        try
        {
            Status.Phase = DemoPhase.WatchingForUpdates;
            var updates = await _updateService.CheckForUpdatesAsync(cancellationToken);
            // One workload with an update available is enough to apply updates to all of them.
            if (updates.Values.Any(u => u.UpdateAvailable))
            {
                await ApplyUpdatesAsync(DemoPhase.Updating, cancellationToken);
            }
            else
            {
                // This also moves the phase out of an earlier Error when nothing is found, though
                // LastError keeps its message.
                Status.Phase = DemoPhase.Running;
            }
        }
        finally
        {
            _cycleLock.Release();
        }
    }

    private async Task ApplyUpdatesAsync(DemoPhase phase, CancellationToken cancellationToken)
    {
        try
        {
            Status.Phase = phase;
            // Every failed result is kept so one message names them all, e.g. "a: timeout; b: file
            // missing".
            var failed = (await _updateService.UpdateMultipleInPlaceAsync(cancellationToken)).Values.Where(r => !r.Success).ToList();
            if (failed.Count > 0)
            {
                Fail(string.Join("; ", failed.Select(r => $"{r.WorkloadId}: {r.ErrorMessage}")));
                return;
            }

            if (!await WaitUntilHealthyAsync(cancellationToken))
            {
                Fail("Not all workloads became healthy");
                return;
            }

            Status.Phase = DemoPhase.Running;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any other exception becomes the Error phase; cancellation still propagates to the
            // caller.
            Fail(ex.Message);
        }
    }

    private async Task<bool> WaitUntilHealthyAsync(CancellationToken cancellationToken)
    {
        // With a timeout of zero or less the loop never runs and the result is false.
        var deadline = DateTime.UtcNow.AddSeconds(Demo.HealthyTimeoutSeconds);
        while (DateTime.UtcNow < deadline)
        {
            // With no enabled workloads All is true at once. A workload counts as healthy when
            // Running, and either it has no health check, its check type is None, or its last
            // check was healthy.
            var allHealthy = _workloadRegistry.GetWorkloads().Where(w => w.Enabled).All(w =>
            {
                var state = _workloadRegistry.GetWorkloadState(w.Id);
                return state.Status == WorkloadStatus.Running
                    && (w.HealthCheck == null || w.HealthCheck.Type == HealthCheckType.None || state.LastHealthCheck.IsHealthy);
            });
            if (allHealthy) return true;
            // Polls once a second; cancellation during the wait throws out of the cycle.
            await Task.Delay(1000, cancellationToken);
        }

        return false;
    }

    private void Fail(string error)
    {
        _logger.LogError("Demo cycle failed: {Error}", error);
        Status.LastError = error;
        Status.Phase = DemoPhase.Error;
    }
}
