using DRADEREX.Eclipse.Models;

namespace DRADEREX.Eclipse.Updates;

/// <summary>
/// Finds and applies workload updates.
/// </summary>
public interface IWorkloadUpdateService
{
    /// <summary>
    /// Update information for every workload that has an update source, keyed by workload id.
    /// </summary>
    Task<Dictionary<string, WorkloadUpdateInfo>> CheckForUpdatesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Null when the workload is unknown or has no update source.
    /// </summary>
    Task<WorkloadUpdateInfo?> CheckForUpdateAsync(string workloadId, CancellationToken cancellationToken = default);

    Task<WorkloadUpdateResult> UpdateWorkloadAsync(string workloadId, IProgress<WorkloadUpdateProgress>? progress = null, CancellationToken cancellationToken = default);

    Task<WorkloadUpdateResult> UpdateManagedWorkloadAsync(WorkloadDefinition workload, IProgress<WorkloadUpdateProgress>? progress, CancellationToken cancellationToken);

    Task<Dictionary<string, WorkloadUpdateResult>> UpdateMultipleInPlaceAsync(
        CancellationToken cancellationToken,
        IProgress<(string WorkloadId, UpdateStatus Status)>? progress = null,
        bool installOnly = false);

    Task<WorkloadUpdateResult> ForceRedeployAsync(string workloadId, IProgress<WorkloadUpdateProgress>? progress = null, CancellationToken cancellationToken = default);

    Task<WorkloadUpdateResult> AdoptCurrentVersionAsync(string workloadId, IProgress<WorkloadUpdateProgress>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// The user's answer to a workload's pending user action: retry, or take no action.
    /// </summary>
    void AnswerUserAction(string workloadId, bool retry);
}

/// <summary>
/// The steps of an update, in the order they are reported.
/// </summary>
public enum UpdateStatus
{
    Checking,
    Downloading,
    Stopping,
    Installing,
    Starting,
    Verifying,
    Completed,
    RollingBack,
    Failed
}

/// <summary>
/// One progress report of an update.
/// </summary>
public class WorkloadUpdateProgress
{
    public string WorkloadId { get; set; } = "";
    public UpdateStatus Status { get; set; }
    public int PercentComplete { get; set; }
    public string? Message { get; set; }
}
