/*
 * Drives the setup wizard's install steps, which run in order: create a definition for each chosen
 * workload in the registry, install them through the update service with installOnly so nothing
 * starts, then optionally start the chosen ids one by one. Install progress from the update
 * service is filtered to the chosen ids and translated into wizard phases and percentages.
 * Migration of existing services is passed straight to the transition manager.
 */
using DRADEREX.Eclipse.Models;
using DRADEREX.Eclipse.Services.Migration;
using DRADEREX.Eclipse.Updates;

namespace DRADEREX.Eclipse.Services.Setup;

/// <summary>
/// Installs the workloads chosen in the setup wizard: registers a definition for each, installs
/// them through the update service (install only, nothing started), and starts them on request;
/// a migration of existing Pro services goes to the service transition manager.
/// </summary>
public class SetupInstallationService : ISetupInstallationService
{
    private readonly IWorkloadRegistry _workloadRegistry;
    private readonly IWorkloadDefaultsService _defaults;
    private readonly IWorkloadUpdateService _updateService;
    private readonly ISupervisorService _supervisorService;
    private readonly IServiceTransitionManager _transitionManager;
    private readonly ILogger<SetupInstallationService> _logger;

    public SetupInstallationService(
        IWorkloadRegistry workloadRegistry,
        IWorkloadDefaultsService defaults,
        IWorkloadUpdateService updateService,
        ISupervisorService supervisorService,
        IServiceTransitionManager transitionManager,
        ILogger<SetupInstallationService> logger)
    {
        _workloadRegistry = workloadRegistry;
        _defaults = defaults;
        _updateService = updateService;
        _supervisorService = supervisorService;
        _transitionManager = transitionManager;
        _logger = logger;
    }

    /// <summary>
    /// Set only for the span of InstallWorkloadsAsync and cleared in its finally block, even when
    /// the install throws.
    /// </summary>
    public bool IsInstalling { get; private set; }

    /// <summary>
    /// Replaced only when an install run returns normally; a run that throws leaves the previous
    /// results.
    /// </summary>
    public Dictionary<string, WorkloadInstallResult> LastInstallResults { get; private set; } = new();

    /// <summary>
    /// Registers and saves a definition for each chosen workload: its type from its id, the
    /// default health check on the chosen port, the default version detection.
    /// </summary>
    public async Task<bool> CreateWorkloadDefinitionsAsync(List<WorkloadConfiguration> workloads)
    {
        // An exception stops the loop: definitions registered and saved before it stay, and the
        // method returns false.
        try
        {
            foreach (var config in workloads)
            {
                // Any id not listed here, including a blank one, becomes a Custom workload.
                var type = config.Id switch
                {
                    "ravendb" => WorkloadType.RavenDB,
                    "eclipse-server" => WorkloadType.EclipseServer,
                    "eclipse-agent" => WorkloadType.EclipseAgent,
                    "eclipse-classic" => WorkloadType.EclipseClassic,
                    _ => WorkloadType.Custom
                };
                var healthCheck = _defaults.GetDefaultHealthCheck(config.Id);
                if (healthCheck?.HttpEndpoint != null && config.Port > 0)
                    healthCheck.HttpEndpoint = new UriBuilder(healthCheck.HttpEndpoint) { Port = config.Port }.Uri.ToString();

                // Name falls back to the id; only RavenDB, EclipseServer and EclipseAgent get an
                // executable name, so EclipseClassic and Custom definitions have an empty
                // ExecutablePath.
                var definition = new WorkloadDefinition
                {
                    Id = config.Id,
                    Name = string.IsNullOrEmpty(config.Name) ? config.Id : config.Name,
                    Type = type,
                    UpdateMode = config.UpdateMode,
                    Enabled = config.Enabled,
                    ExternalPath = config.ExternalPath,
                    ExecutablePath = type is WorkloadType.RavenDB or WorkloadType.EclipseServer or WorkloadType.EclipseAgent
                        ? WorkloadUpdateService.GetExecutableNameForWorkloadType(type)
                        : "",
                    HealthCheck = healthCheck,
                    VersionDetection = _defaults.GetDefaultVersionDetection(config.Id)
                };
                // Registered in memory first, then saved; a save failure leaves the definition
                // registered but jumps to the catch.
                _workloadRegistry.RegisterWorkload(definition);
                await _workloadRegistry.SaveWorkloadAsync(definition);
                _logger.LogInformation("Created workload definition {WorkloadId} ({Type})", definition.Id, type);
            }

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create workload definitions");
            return false;
        }
    }

    /// <summary>
    /// Installs every registered workload that has a package newer than what it has, in
    /// dependency order and without starting it, and reports on the chosen ones. A chosen workload
    /// that needed nothing counts as installed when it has a version.
    /// </summary>
    public async Task<Dictionary<string, WorkloadInstallResult>> InstallWorkloadsAsync(
        List<WorkloadConfiguration> workloads,
        IProgress<WorkloadInstallProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        IsInstalling = true;
        try
        {
            // Duplicate ids collapse into one result and one progress stream.
            var ids = workloads.Select(w => w.Id).ToHashSet();
            foreach (var id in ids)
                Report(progress, id, WorkloadInstallPhase.Pending, 0, "Waiting to install");

            // The update service works over all registered workloads; only reports for chosen ids
            // reach the wizard's progress.
            var updates = await _updateService.UpdateMultipleInPlaceAsync(
                cancellationToken,
                new InstallProgress(p =>
                {
                    // Runs synchronously inside the update service's report call, so phases arrive
                    // in the order they happen.
                    if (ids.Contains(p.WorkloadId))
                        Report(progress, p.WorkloadId, ToPhase(p.Status), ToPercentage(p.Status), p.Status.ToString());
                }),
                installOnly: true);

            var results = new Dictionary<string, WorkloadInstallResult>();
            foreach (var id in ids)
            {
                // A chosen id with an update entry takes its success and error, with NewVersion or
                // else its current version; with no entry but a version it counts as installed;
                // with neither it fails with the update check's StatusDetail or "Not installed".
                var version = _workloadRegistry.GetWorkloadState(id).Version;
                var result = updates.TryGetValue(id, out var update)
                    ? new WorkloadInstallResult { Success = update.Success, ErrorMessage = update.ErrorMessage, InstalledVersion = update.NewVersion ?? version }
                    : version != null
                        ? new WorkloadInstallResult { Success = true, InstalledVersion = version }
                        : new WorkloadInstallResult { ErrorMessage = (await _updateService.CheckForUpdateAsync(id, cancellationToken))?.StatusDetail ?? "Not installed" };
                // Taken from the registered definition, so it is null when the workload was never
                // registered or has no ExternalPath.
                result.InstallationPath = _workloadRegistry.GetWorkload(id)?.ExternalPath;
                results[id] = result;

                // Every chosen id ends at 100 percent, as Complete or Failed, whatever its last
                // streamed phase was.
                Report(progress, id, result.Success ? WorkloadInstallPhase.Complete : WorkloadInstallPhase.Failed, 100,
                    result.Success ? $"Installed {result.InstalledVersion}" : result.ErrorMessage ?? "Failed");
            }

            LastInstallResults = results;
            return results;
        }
        finally
        {
            IsInstalling = false;
        }
    }

    /// <summary>
    /// Starts each workload in the given order; true for those running or starting afterwards.
    /// </summary>
    public async Task<Dictionary<string, bool>> StartWorkloadsAsync(List<string> workloadIds)
    {
        var started = new Dictionary<string, bool>();
        // Ids start strictly in the list's order, and one failure does not stop the others.
        foreach (var id in workloadIds)
        {
            try
            {
                await _supervisorService.StartWorkloadAsync(id);
                // The status is read right after the start call returns, so a workload still
                // starting counts as started.
                started[id] = _workloadRegistry.GetWorkloadState(id).Status is WorkloadStatus.Running or WorkloadStatus.Starting;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to start {WorkloadId} after setup", id);
                started[id] = false;
            }
        }

        return started;
    }

    /// <summary>
    /// Passes the plan and progress on unchanged.
    /// </summary>
    public Task<MigrationExecutionResult> MigrateServicesAsync(MigrationPlan migrationPlan, IProgress<MigrationProgress>? progress = null, CancellationToken cancellationToken = default) =>
        _transitionManager.ExecuteMigration(migrationPlan, progress);

    /// <summary>
    /// Stopping and Installing both show as Extracting, RollingBack shows as Failed, and any status
    /// not listed here shows as Configuring.
    /// </summary>
    private static WorkloadInstallPhase ToPhase(UpdateStatus status) => status switch
    {
        UpdateStatus.Checking => WorkloadInstallPhase.Pending,
        UpdateStatus.Downloading => WorkloadInstallPhase.Downloading,
        UpdateStatus.Stopping or UpdateStatus.Installing => WorkloadInstallPhase.Extracting,
        UpdateStatus.Completed => WorkloadInstallPhase.Complete,
        UpdateStatus.Failed or UpdateStatus.RollingBack => WorkloadInstallPhase.Failed,
        _ => WorkloadInstallPhase.Configuring
    };

    /// <summary>
    /// Fixed steps per status: Checking 5, Downloading 20, Stopping 40, Installing 60, Completed or
    /// Failed 100, any other 80.
    /// </summary>
    private static int ToPercentage(UpdateStatus status) => status switch
    {
        UpdateStatus.Checking => 5,
        UpdateStatus.Downloading => 20,
        UpdateStatus.Stopping => 40,
        UpdateStatus.Installing => 60,
        UpdateStatus.Completed or UpdateStatus.Failed => 100,
        _ => 80
    };

    /// <summary>
    /// Does nothing when no progress sink was given.
    /// </summary>
    private static void Report(IProgress<WorkloadInstallProgress>? progress, string id, WorkloadInstallPhase phase, int percentage, string message) =>
        progress?.Report(new WorkloadInstallProgress { WorkloadId = id, Phase = phase, ProgressPercentage = percentage, StatusMessage = message });

    /// <summary>
    /// Hands each report on as it is made, in order (unlike <see cref="Progress{T}"/>, which posts).
    /// </summary>
    private sealed class InstallProgress(Action<(string WorkloadId, UpdateStatus Status)> report) : IProgress<(string WorkloadId, UpdateStatus Status)>
    {
        /// <summary>
        /// Calls the delegate on the reporting thread before returning, with no synchronization
        /// context involved.
        /// </summary>
        public void Report((string WorkloadId, UpdateStatus Status) value) => report(value);
    }
}
