/*
 * Declares two sides of workload change news: events that in-process subscribers attach to, each
 * carrying the workload id except the full state update, and awaitable broadcast methods that
 * services call with the same six kinds of change.
 */
using DRADEREX.Eclipse.Models;
using DRADEREX.Eclipse.Updates;

namespace DRADEREX.Eclipse.Services;

/// <summary>
/// In-process events that pages subscribe to for live workload state.
/// </summary>
public interface IWorkloadStateNotificationService
{
    event Action<string, WorkloadStatus>? WorkloadStatusChanged;

    event Action<string, HealthStatus>? HealthCheckStatusChanged;

    /// <summary>
    /// The int is the restart count, as the matching broadcast names it.
    /// </summary>
    event Action<string, int>? WorkloadRestarted;

    event Action<WorkloadState>? WorkloadStateUpdated;

    event Action<string, UpdateStatus>? UpdateStatusChanged;

    /// <summary>
    /// The int is the percent complete of the update.
    /// </summary>
    event Action<string, int>? UpdateProgressChanged;

    void NotifyWorkloadStatusChanged(string workloadId, WorkloadStatus status);
}

/// <summary>
/// What the Supervisor's services call to announce workload changes.
/// </summary>
public interface IWorkloadEventBroadcaster
{
    Task BroadcastWorkloadStatusChanged(string workloadId, WorkloadStatus status);

    Task BroadcastHealthCheckStatusChanged(string workloadId, HealthStatus healthStatus);

    Task BroadcastWorkloadRestarted(string workloadId, int restartCount);

    Task BroadcastWorkloadStateUpdate(WorkloadState state);

    Task BroadcastUpdateStatusChanged(string workloadId, UpdateStatus status);

    Task BroadcastUpdateProgress(string workloadId, int percentComplete);
}
