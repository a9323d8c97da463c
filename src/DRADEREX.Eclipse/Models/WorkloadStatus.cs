namespace DRADEREX.Eclipse.Models;

/// <summary>
/// Lifecycle state of a workload as the Supervisor sees it; Stopped is the default (0).
/// </summary>
public enum WorkloadStatus
{
    Stopped,
    Starting,
    Running,
    Stopping,
    Failed,
    Updating
}
