namespace DRADEREX.Eclipse.Services;

/// <summary>
/// Starts and stops the supervised workloads.
/// </summary>
public interface ISupervisorService
{
    Task StartWorkloadAsync(string workloadId, CancellationToken ct = default);

    /// <summary>
    /// Stops the workload; with <paramref name="stopDependents"/> the workloads that depend on it
    /// are stopped first.
    /// </summary>
    Task StopWorkloadAsync(string workloadId, bool stopDependents, CancellationToken ct = default);

    /// <summary>
    /// Stops the running workloads that depend on this one, then the workload itself, and returns
    /// the ids of the dependents it stopped so they can be started again afterwards.
    /// </summary>
    Task<IReadOnlyList<string>> StopWorkloadForUpdateAsync(string workloadId, CancellationToken cancellationToken);

    Task SetAutoRestartEnabledAsync(string workloadId, bool enable, CancellationToken cancellationToken);
}
