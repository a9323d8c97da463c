/*
 * Converts detected Eclipse Pro Windows services into Supervisor workloads. CreateMigrationPlan
 * only reads service command lines and folders to build the plan. ExecuteMigration then acts on it
 * workload by workload, calling TransitionService for each, and TransitionService can also be
 * called alone for a single service. A single service-name-to-workload mapping supplies the id
 * used for the data folder under WorkloadsDirectory and for the registry entry, so planning and
 * takeover agree on it.
 */
using DRADEREX.Eclipse.Configuration;
using DRADEREX.Eclipse.Models;
using DRADEREX.Eclipse.Services.Execution;
using DRADEREX.Eclipse.Services.Setup;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DRADEREX.Eclipse.Services.Migration;

/// <summary>
/// Request to transition a single service between UpdateMode values.
/// </summary>
public class ServiceTransitionRequest
{
    public string ServiceName { get; set; } = string.Empty;
    public WorkloadUpdateMode UpdateMode { get; set; } = WorkloadUpdateMode.Monitor;
    /// <summary>Whether to disable the Windows service during transition (default: true).</summary>
    public bool DisableWindowsService { get; set; } = true;
}

/// <summary>
/// Result of a service transition operation.
/// </summary>
public class ServiceTransitionResult
{
    public bool Success { get; set; }
    public string Message { get; set; }
    public string? Error { get; set; }
    public string ServiceName { get; set; } = string.Empty;
}

/// <summary>
/// Moves existing Eclipse Pro services under the Supervisor: plans one workload per service (its
/// command line read through "sc.exe qc", its data folder from it), then for each in turn stops the
/// service, moves and verifies its data, points the service at the moved data and takes it over as
/// a workload. It stops at the first failure.
/// </summary>
public class ServiceTransitionOrchestrator : IServiceTransitionManager
{
    /// <summary>
    /// The Pro services that WindowsServiceDetector looks for, and the workloads they become.
    /// </summary>
    private static readonly Dictionary<string, (string Id, WorkloadType Type)> ProWorkloads = new(StringComparer.OrdinalIgnoreCase)
    {
        ["RavenDB"] = ("ravendb", WorkloadType.RavenDB),
        ["DRADEREXEclipseProServer"] = ("eclipse-server", WorkloadType.EclipseServer),
        ["DRADEREXEclipseProAgent"] = ("eclipse-agent", WorkloadType.EclipseAgent)
    };

    private readonly WindowsServiceManager _serviceManager;
    private readonly WindowsServiceDetector _serviceDetector;
    private readonly IDataMigrationService _dataMigrationService;
    private readonly IProcessManager _processManager;
    private readonly IWorkloadRegistry _workloadRegistry;
    private readonly IWorkloadDefaultsService _defaults;
    private readonly ISupervisorService _supervisorService;
    private readonly IOptionsMonitor<SupervisorConfiguration> _configuration;
    private readonly ILogger<ServiceTransitionOrchestrator> _logger;

    public ServiceTransitionOrchestrator(
        WindowsServiceManager serviceManager,
        WindowsServiceDetector serviceDetector,
        IDataMigrationService dataMigrationService,
        IProcessManager processManager,
        IWorkloadRegistry workloadRegistry,
        IWorkloadDefaultsService defaults,
        ISupervisorService supervisorService,
        IOptionsMonitor<SupervisorConfiguration> configuration,
        ILogger<ServiceTransitionOrchestrator> logger)
    {
        _serviceManager = serviceManager;
        _serviceDetector = serviceDetector;
        _dataMigrationService = dataMigrationService;
        _processManager = processManager;
        _workloadRegistry = workloadRegistry;
        _defaults = defaults;
        _supervisorService = supervisorService;
        _configuration = configuration;
        _logger = logger;
    }

    /// <summary>
    /// One workload per service; its data moves to &lt;WorkloadsDirectory&gt;/&lt;id&gt;/data when the
    /// command line names a data folder that exists.
    /// </summary>
    public async Task<MigrationPlan> CreateMigrationPlan(ExistingProInstallation existingInstallation)
    {
        var plan = new MigrationPlan();
        foreach (var service in existingInstallation.Services)
        {
            // The live command line from the service control manager is preferred. If it is
            // missing, the path recorded at detection is used, and then an empty string, so
            // parsing below never receives null.
            var commandLine = _processManager.GetServiceBinaryPath(service.Name) ?? service.Path ?? string.Empty;
            var (executablePath, arguments) = _serviceDetector.ParseCommandLine(commandLine);
            var configuration = new ServiceConfiguration
            {
                ServiceName = service.Name,
                FullCommandLine = commandLine,
                ExecutablePath = executablePath,
                Arguments = arguments,
                WorkingDirectory = Path.GetDirectoryName(executablePath) ?? ""
            };
            // This call mutates configuration and runs before DataDirectory is read below, so
            // whatever it sets there decides the source path and whether data moves.
            await _serviceDetector.ExtractServiceSpecificConfiguration(configuration);

            var workloadId = WorkloadFor(service.Name).Id;
            plan.Workloads.Add(new WorkloadMigration
            {
                WorkloadId = workloadId,
                ServiceName = service.Name,
                ServiceConfiguration = configuration,
                SourceDataPath = configuration.DataDirectory!,
                TargetDataPath = Path.GetFullPath(Path.Combine(_configuration.CurrentValue.WorkloadsDirectory, workloadId, "data")),
                RequiresDataMigration = Directory.Exists(configuration.DataDirectory)
            });
        }

        return plan;
    }

    /// <summary>
    /// Services that the plan disables are run by the Supervisor itself (Hosted); services it
    /// keeps are controlled as services (Managed).
    /// </summary>
    public async Task<MigrationExecutionResult> ExecuteMigration(MigrationPlan plan, IProgress<MigrationProgress>? progress = null)
    {
        var result = new MigrationExecutionResult();
        // One mode is chosen for the whole plan: disabling the services means the Supervisor runs
        // them Hosted; keeping them means it drives them as Managed services.
        var mode = plan.DisableWindowsServices ? WorkloadUpdateMode.Hosted : WorkloadUpdateMode.Managed;
        foreach (var workload in plan.Workloads)
        {
            progress?.Report(new MigrationProgress { WorkloadId = workload.WorkloadId, Phase = $"Stopping {workload.ServiceName}" });
            // A service that did not stop skips the data move. Whether it still goes on to the
            // takeover depends only on whether the stop call returned an error.
            var (stopped, error) = await _serviceManager.StopServiceAsync(workload.ServiceName);
            workload.WasServiceStopped = stopped;
            if (stopped && workload.RequiresDataMigration)
            {
                var migrationResult = await _dataMigrationService.MigrateWorkloadData(workload.WorkloadId, workload.SourceDataPath, workload.TargetDataPath, progress);
                workload.BackupPath = migrationResult.BackupPath!;
                // The migration's error replaces the stop's. The binary path is only rewritten
                // after a successful move, because && skips the update call otherwise.
                error = migrationResult.Error;
                // Every occurrence of the old data folder in the command line is swapped for the
                // new one. For example, "raven.exe --DataDir=C:\Raven\Data" becomes "raven.exe
                // --DataDir=D:\Supervisor\workloads\ravendb\data". This must happen before
                // TransitionService, which rereads the command line to build a Hosted workload.
                if (migrationResult.Success && !await _processManager.UpdateServiceBinaryPathAsync(workload.ServiceName,
                        workload.ServiceConfiguration.FullCommandLine!.Replace(workload.SourceDataPath, workload.TargetDataPath)))
                    error = $"Could not point {workload.ServiceName} at {workload.TargetDataPath}";
            }

            if (error == null)
            {
                progress?.Report(new MigrationProgress { WorkloadId = workload.WorkloadId, Phase = $"Taking over {workload.ServiceName} as {mode}", PercentComplete = 100 });
                error = (await TransitionService(new ServiceTransitionRequest
                {
                    ServiceName = workload.ServiceName,
                    UpdateMode = mode,
                    DisableWindowsService = plan.DisableWindowsServices
                })).Error;
            }

            if (error != null)
            {
                _logger.LogError("Migration of {WorkloadId} stopped: {Error}", workload.WorkloadId, error);
                result.FailedMigrations.Add(new FailedMigration { Workload = workload, Error = error });
                // The loop stops at the first failure. Later workloads are neither attempted nor
                // listed, and earlier ones stay migrated and remain in SuccessfulMigrations.
                break;
            }

            result.SuccessfulMigrations.Add(workload);
        }

        // An empty plan reports success with both lists empty.
        result.Success = result.FailedMigrations.Count == 0;
        return result;
    }

    /// <summary>
    /// Registers the service's workload in the requested mode and starts supervising it: a Hosted
    /// workload runs the service's command line itself, the others keep the service.
    /// </summary>
    public async Task<ServiceTransitionResult> TransitionService(ServiceTransitionRequest request)
    {
        var result = new ServiceTransitionResult { ServiceName = request.ServiceName, Message = string.Empty };
        // The command line is read fresh here, so after ExecuteMigration it already points at the
        // moved data.
        var commandLine = _processManager.GetServiceBinaryPath(request.ServiceName);
        if (commandLine == null)
        {
            result.Error = $"Service '{request.ServiceName}' not found";
            return result;
        }

        if (request.DisableWindowsService)
        {
            (var disabled, result.Error) = await _serviceManager.StopAndDisableServiceAsync(request.ServiceName);
            // When disabling fails, the result carries the manager's error with Success false and
            // an empty Message, and nothing is registered.
            if (!disabled) return result;
        }

        var (workloadId, type) = WorkloadFor(request.ServiceName);
        // An already registered workload is reused with its other settings kept; otherwise a new
        // definition is built with the default health check and version detection for that id.
        var workload = _workloadRegistry.GetWorkload(workloadId) ?? new WorkloadDefinition
        {
            Id = workloadId,
            Name = request.ServiceName,
            Type = type,
            HealthCheck = _defaults.GetDefaultHealthCheck(workloadId),
            VersionDetection = _defaults.GetDefaultVersionDetection(workloadId)
        };
        workload.UpdateMode = request.UpdateMode;
        // A Hosted workload drops the service name so the Supervisor launches the process itself;
        // other modes keep the name so the Windows service is what gets controlled.
        workload.ServiceName = request.UpdateMode == WorkloadUpdateMode.Hosted ? null : request.ServiceName;
        if (request.UpdateMode == WorkloadUpdateMode.Hosted)
            (workload.ExecutablePath, workload.Arguments) = _serviceDetector.ParseCommandLine(commandLine);
        // The workload is registered in memory first, then persisted, and only then started, so
        // the supervisor can find it by id.
        _workloadRegistry.RegisterWorkload(workload);
        await _workloadRegistry.SaveWorkloadAsync(workload);
        await _supervisorService.StartWorkloadAsync(workloadId);

        _logger.LogInformation("Service {ServiceName} taken over as {Mode} workload {WorkloadId}", request.ServiceName, request.UpdateMode, workloadId);
        result.Success = true;
        result.Message = $"{request.ServiceName} is now the {request.UpdateMode} workload {workloadId}";
        return result;
    }

    /// <summary>
    /// Known Pro service names map to fixed ids and types, matched case-insensitively, so "ravendb"
    /// also gives ("ravendb", RavenDB). Any other name becomes its lower-cased self as a Custom
    /// workload, for example "MyService" gives ("myservice", Custom).
    /// </summary>
    private static (string Id, WorkloadType Type) WorkloadFor(string serviceName) =>
        ProWorkloads.TryGetValue(serviceName, out var workload) ? workload : (serviceName.ToLowerInvariant(), WorkloadType.Custom);
}
