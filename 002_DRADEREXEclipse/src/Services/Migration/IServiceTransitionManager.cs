using DRADEREX.Eclipse.Services.Setup;

namespace DRADEREX.Eclipse.Services.Migration;

/// <summary>
/// Interface for service transition management
/// </summary>
public interface IServiceTransitionManager
{
    /// <summary>
    /// Creates a migration plan for existing RavenDB Pro installation
    /// </summary>
    Task<MigrationPlan> CreateMigrationPlan(ExistingProInstallation existingInstallation);

    /// <summary>
    /// Executes the migration plan
    /// </summary>
    Task<MigrationExecutionResult> ExecuteMigration(MigrationPlan plan, IProgress<MigrationProgress>? progress = null);

    /// <summary>
    /// Transitions from Pro service name to DRADEREX service name
    /// </summary>
    Task<ServiceTransitionResult> TransitionService(ServiceTransitionRequest request);
}
