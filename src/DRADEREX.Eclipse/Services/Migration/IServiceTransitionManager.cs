using DRADEREX.Eclipse.Services.Setup;

namespace DRADEREX.Eclipse.Services.Migration;

/// <summary>
/// Interface for service transition management
/// </summary>
public interface IServiceTransitionManager
{
    /// <summary>
    /// Creates a migration plan for an existing Eclipse Pro installation
    /// </summary>
    Task<MigrationPlan> CreateMigrationPlan(ExistingProInstallation existingInstallation);

    /// <summary>
    /// Executes the migration plan
    /// </summary>
    Task<MigrationExecutionResult> ExecuteMigration(MigrationPlan plan, IProgress<MigrationProgress>? progress = null);

    /// <summary>
    /// Takes over an existing Pro service as a workload
    /// </summary>
    Task<ServiceTransitionResult> TransitionService(ServiceTransitionRequest request);
}
