/*
 * Fans workload status, health, restart, state and update-progress notifications out to in-process
 * subscribers of its C# events. The Broadcast methods raise their event synchronously, so every
 * handler has run on the caller's thread before the already-completed task is returned.
 */
using DRADEREX.Eclipse.Models;
using DRADEREX.Eclipse.Updates;

namespace DRADEREX.Eclipse.Services;

/// <summary>
/// Turns every broadcast into the matching event; a subscriber that throws is logged and does not
/// keep the others from hearing it.
/// </summary>
public class WorkloadStateNotificationService : IWorkloadStateNotificationService, IWorkloadEventBroadcaster
{
    private readonly ILogger<WorkloadStateNotificationService> _logger;

    public WorkloadStateNotificationService(ILogger<WorkloadStateNotificationService> logger)
    {
        _logger = logger;
    }

    public event Action<string, WorkloadStatus>? WorkloadStatusChanged;

    public event Action<string, HealthStatus>? HealthCheckStatusChanged;

    public event Action<string, int>? WorkloadRestarted;

    public event Action<WorkloadState>? WorkloadStateUpdated;

    public event Action<string, UpdateStatus>? UpdateStatusChanged;

    public event Action<string, int>? UpdateProgressChanged;

    public void NotifyWorkloadStatusChanged(string workloadId, WorkloadStatus status) =>
        Raise(WorkloadStatusChanged, handler => handler(workloadId, status));

    public Task BroadcastWorkloadStatusChanged(string workloadId, WorkloadStatus status)
    {
        // Goes through NotifyWorkloadStatusChanged so that both interfaces reach the same
        // subscribers.
        NotifyWorkloadStatusChanged(workloadId, status);
        return Task.CompletedTask;
    }

    public Task BroadcastHealthCheckStatusChanged(string workloadId, HealthStatus healthStatus)
    {
        Raise(HealthCheckStatusChanged, handler => handler(workloadId, healthStatus));
        return Task.CompletedTask;
    }

    public Task BroadcastWorkloadRestarted(string workloadId, int restartCount)
    {
        Raise(WorkloadRestarted, handler => handler(workloadId, restartCount));
        return Task.CompletedTask;
    }

    public Task BroadcastWorkloadStateUpdate(WorkloadState state)
    {
        Raise(WorkloadStateUpdated, handler => handler(state));
        return Task.CompletedTask;
    }

    public Task BroadcastUpdateStatusChanged(string workloadId, UpdateStatus status)
    {
        Raise(UpdateStatusChanged, handler => handler(workloadId, status));
        return Task.CompletedTask;
    }

    public Task BroadcastUpdateProgress(string workloadId, int percentComplete)
    {
        Raise(UpdateProgressChanged, handler => handler(workloadId, percentComplete));
        return Task.CompletedTask;
    }

    private void Raise<T>(T? handlers, Action<T> invoke) where T : Delegate
    {
        // GetInvocationList captures the subscribers at this moment, so a handler added or removed
        // during the loop does not change this raise. With no subscribers the event field is null
        // and nothing runs.
        foreach (var handler in handlers?.GetInvocationList().Cast<T>() ?? [])
        {
            try
            {
                // Each handler is invoked on its own, so an exception is caught per handler
                // instead of stopping the whole multicast delegate at the first throw.
                invoke(handler);
            }
            catch (Exception ex)
            {
                // The exception is logged without the workload id or event name and is not
                // rethrown to the broadcaster.
                _logger.LogWarning(ex, "A workload event subscriber failed");
            }
        }
    }
}
