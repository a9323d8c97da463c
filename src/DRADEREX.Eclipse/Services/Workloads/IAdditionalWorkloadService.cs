/*
 * Contract for additional workloads keyed by workload id: entitlement checks, listing available
 * and unlicensed registered ones, installing with optional progress reporting and returning an
 * update result, then configuring arguments and enablement.
 */
using DRADEREX.Eclipse.Updates;

namespace DRADEREX.Eclipse.Services.Workloads;

public interface IAdditionalWorkloadService
{
    Task<bool> IsEntitledAsync(string workloadId);
    Task<IReadOnlyList<AvailableAdditionalWorkload>> GetAvailableAsync();
    Task<IReadOnlySet<string>> GetUnlicensedRegisteredAsync();
    Task<WorkloadUpdateResult> InstallAsync(string workloadId, IProgress<WorkloadUpdateProgress>? progress = null, CancellationToken cancellationToken = default);
    Task ConfigureAsync(string workloadId, string? arguments, bool enabled, bool? enableAutoRestart = null);
}
