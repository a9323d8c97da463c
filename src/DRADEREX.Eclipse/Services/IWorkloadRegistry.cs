using DRADEREX.Eclipse.Models;

namespace DRADEREX.Eclipse.Services;

/// <summary>
/// The workloads the Supervisor knows, with the live state of each.
/// </summary>
public interface IWorkloadRegistry
{
    IReadOnlyList<WorkloadDefinition> GetWorkloads();

    WorkloadDefinition? GetWorkload(string workloadId);

    /// <summary>
    /// Never null: a workload with no recorded state gets a new Stopped state.
    /// </summary>
    WorkloadState GetWorkloadState(string workloadId);

    Task UpdateWorkloadStateAsync(string workloadId, Action<WorkloadState> update, CancellationToken cancellationToken = default);

    Task SaveStateAsync();

    /// <summary>
    /// Adds the definition, or replaces the one with the same id, in memory only.
    /// </summary>
    void RegisterWorkload(WorkloadDefinition definition);

    Task SaveWorkloadAsync(WorkloadDefinition definition);

    Task UpdateWorkloadDefinitionAsync(string workloadId, Action<WorkloadDefinition> update);
}

/// <summary>
/// Saved workload state, read and written by the update flows.
/// </summary>
public interface IWorkloadStateRepository
{
    Task<WorkloadState?> LoadWorkloadStateAsync(string workloadId);

    Task SaveWorkloadStateAsync(WorkloadState state, CancellationToken cancellationToken = default);
}
