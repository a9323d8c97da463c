using DRADEREX.Eclipse.Services.Migration;

namespace DRADEREX.Eclipse.Services.Setup;

/// <summary>
/// Interface for setup installation operations
/// </summary>
public interface ISetupInstallationService
{
    /// <summary>
    /// Installs selected workloads during setup
    /// </summary>
    Task<Dictionary<string, WorkloadInstallResult>> InstallWorkloadsAsync(
        List<WorkloadConfiguration> workloads,
        IProgress<WorkloadInstallProgress>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates workload definitions for the chosen workloads before they are installed
    /// </summary>
    Task<bool> CreateWorkloadDefinitionsAsync(List<WorkloadConfiguration> workloads);

    /// <summary>
    /// Starts workloads by executing their service commands
    /// </summary>
    Task<Dictionary<string, bool>> StartWorkloadsAsync(List<string> workloadIds);

    /// <summary>
    /// Gets whether installation is currently in progress
    /// </summary>
    bool IsInstalling { get; }

    /// <summary>
    /// Gets the last installation results
    /// </summary>
    Dictionary<string, WorkloadInstallResult> LastInstallResults { get; }

    /// <summary>
    /// Migrates the existing Pro services of the plan to workloads
    /// </summary>
    Task<MigrationExecutionResult> MigrateServicesAsync(MigrationPlan migrationPlan, IProgress<MigrationProgress>? progress = null, CancellationToken cancellationToken = default);
}
