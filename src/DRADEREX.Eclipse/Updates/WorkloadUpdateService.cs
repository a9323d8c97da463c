/*
 * Checks workloads for newer packages and carries out in-place updates, dependency updates and
 * version adoption. It works with the registry's workload state, the installation manager, the
 * package sources and the Supervisor. A check works out the current version from several sources,
 * reads candidates from the classic source, the portal or NuGet, filters them by channel and
 * version pattern, and stamps the check time. Each update path reports each stage through
 * ReportProgressAsync, which feeds both the caller's progress and the event broadcaster. Adoption
 * holds a per-workload slot in _updatesInProgress for its whole run, so a second request for the
 * same id is refused until the slot is disposed. The two full update paths restart stopped
 * dependents in a finally block, and adoption decides on rollback through CanAutoRollback.
 */
using System.Collections.Concurrent;
using System.ServiceProcess;
using DRADEREX.Eclipse.Configuration;
using DRADEREX.Eclipse.Models;
using DRADEREX.Eclipse.Services;
using DRADEREX.Eclipse.Services.Execution;
using DRADEREX.Eclipse.Services.Licensing;
using DRADEREX.Eclipse.Services.Telemetry;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DRADEREX.Eclipse.Updates;

/// <summary>
/// Service for managing workload updates, including tracking update progress,
/// handling concurrent update attempts, and providing update status information.
/// </summary>
public partial class WorkloadUpdateService : IWorkloadUpdateService
{
    private readonly IWorkloadRegistry _workloadRegistry;
    private readonly IExternalVersionDetector _externalVersionDetector;
    private readonly INuGetClient _nuGetClient;
    private readonly IVersionedInstallationManager _installationManager;
    private readonly IWorkloadCompatibilityService _compatibilityService;
    private readonly IWorkloadEventBroadcaster _eventBroadcaster;
    private readonly ITelemetryService _telemetryService;
    private readonly IWorkloadStateRepository _stateRepository;
    private readonly IPortalApiClient _portalApiClient;
    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Read through the Configuration property on each use rather than copied once, so a changed
    /// setting applies to the next call into this service.
    /// </summary>
    private readonly IOptionsMonitor<SupervisorConfiguration> _configuration;
    /// <summary>
    /// Used only for EclipseClassic workloads, whose installed version it reports ahead of any
    /// recorded state.
    /// </summary>
    private readonly EclipseClassicDetector _classicDetector;
    private readonly IUserActionRequiredTracker _userActionTracker;
    private readonly ILicenseService _licenseService;

    /// <summary>
    /// The update slot held per workload id ("*" for a batch); see <see cref="TryBeginUpdate"/>.
    /// </summary>
    private readonly ConcurrentDictionary<string, UpdateSlot> _updatesInProgress = new();

    /// <summary>
    /// Only stores its dependencies and makes no calls. Building the service therefore touches no
    /// registry, network or Windows service.
    /// </summary>
    public WorkloadUpdateService(
        ILogger<WorkloadUpdateService> logger,
        IWorkloadRegistry workloadRegistry,
        IExternalVersionDetector externalVersionDetector,
        INuGetClient nuGetClient,
        IVersionedInstallationManager installationManager,
        IWorkloadCompatibilityService compatibilityService,
        IWorkloadEventBroadcaster eventBroadcaster,
        ITelemetryService telemetryService,
        IWorkloadStateRepository stateRepository,
        IPortalApiClient portalApiClient,
        IHttpClientFactory httpClientFactory,
        IOptionsMonitor<SupervisorConfiguration> configuration,
        ISupervisorService supervisorService,
        IProcessManager processManager,
        IActivityLogService activityLogService,
        EclipseClassicDetector classicDetector,
        IUserActionRequiredTracker userActionTracker,
        ILicenseService licenseService)
    {
        _logger = logger;
        _workloadRegistry = workloadRegistry;
        _externalVersionDetector = externalVersionDetector;
        _nuGetClient = nuGetClient;
        _installationManager = installationManager;
        _compatibilityService = compatibilityService;
        _eventBroadcaster = eventBroadcaster;
        _telemetryService = telemetryService;
        _stateRepository = stateRepository;
        _portalApiClient = portalApiClient;
        _httpClientFactory = httpClientFactory;
        _configuration = configuration;
        _classicDetector = classicDetector;
        _userActionTracker = userActionTracker;
        _licenseService = licenseService;
        SupervisorService = supervisorService;
        ProcessManager = processManager;
        ActivityLogService = activityLogService;
    }

    /// <summary>
    /// Stops and starts workloads during updates. StopWorkloadForUpdateAsync also returns the
    /// dependents it stopped, which the update paths restart afterwards.
    /// </summary>
    public ISupervisorService SupervisorService { get; }

    /// <summary>
    /// Reads and repoints Windows service binary paths, and checks whether a recorded process id is
    /// still alive.
    /// </summary>
    public IProcessManager ProcessManager { get; }

    public IActivityLogService? ActivityLogService { get; }

    /// <summary>
    /// The live settings, so a channel saved at run time applies to the next check.
    /// </summary>
    public SupervisorConfiguration Configuration => _configuration.CurrentValue;

    /// <summary>
    /// Checks the registered workloads one after another, so a slow source delays the rest. A null
    /// result (unknown id, or a type with no package mapping) leaves that workload out of the
    /// dictionary. A failed check still appears, with UpdateCheckFailed set. Cancellation is not
    /// caught and ends the whole loop.
    /// </summary>
    public async Task<Dictionary<string, WorkloadUpdateInfo>> CheckForUpdatesAsync(CancellationToken cancellationToken = default)
    {
        var updates = new Dictionary<string, WorkloadUpdateInfo>();
        foreach (var workload in _workloadRegistry.GetWorkloads())
        {
            var info = await CheckForUpdateAsync(workload.Id, cancellationToken);
            if (info != null) updates[workload.Id] = info;
        }

        return updates;
    }

    /// <summary>
    /// Compares the installed version (recorded, detected, or the active install; "0.0.0" when
    /// nothing is installed) with the newest package of the workload's source that the channel
    /// and CompatibleVersionPattern allow. The "production" channel takes releases only; another
    /// channel also takes pre-releases whose tag starts with its name. A source that cannot be
    /// read gives UpdateCheckFailed with the reason. A Monitor workload is updated elsewhere and
    /// never has an update here.
    /// </summary>
    public async Task<WorkloadUpdateInfo?> CheckForUpdateAsync(string workloadId, CancellationToken cancellationToken = default)
    {
        // An unknown id returns null before anything is stamped.
        var workload = _workloadRegistry.GetWorkload(workloadId);
        if (workload == null) return null;

        // The channel is read once, so every candidate in this check is filtered against the same
        // channel even if the settings change while it runs.
        var channel = Configuration.DefaultChannel;
        var state = _workloadRegistry.GetWorkloadState(workloadId);
        // The current version comes from the first non-null source. EclipseClassic uses the
        // classic detector first; then the recorded Version, then DetectedVersion, then the active
        // install, and finally "0.0.0". For example, a null Version with DetectedVersion "2.1.0"
        // gives "2.1.0", and the installation manager is not awaited at all. The ?? operator
        // short-circuits.
        var info = new WorkloadUpdateInfo
        {
            WorkloadId = workloadId,
            Channel = channel,
            CurrentVersion = (workload.Type == WorkloadType.EclipseClassic ? _classicDetector.GetInstalledVersion()?.ToString() : null)
                ?? state.Version ?? state.DetectedVersion
                ?? await _installationManager.GetCurrentVersionAsync(workloadId) ?? "0.0.0"
        };

        // Monitor mode returns before any package lookup and before the LastUpdateCheck stamp,
        // with AvailableVersion left unset.
        if (workload.UpdateMode == WorkloadUpdateMode.Monitor)
        {
            info.StatusDetail = "Externally updated (Monitor mode)";
            return info;
        }

        try
        {
            IEnumerable<NuGetPackageInfo> candidates;
            if (workload.Type == WorkloadType.EclipseClassic)
            {
                // A classic workload has at most one candidate: the classic package lookup
                // converted to package info, or none when nothing is found.
                var package = PortalPackageSource.ToPackageInfo(await FindClassicPackageAsync(), "EclipseClassic");
                candidates = package == null ? [] : [package];
            }
            else if (workload.PackageSource?.Provider == PackageProvider.Portal)
            {
                // The portal is asked only for the latest build on this channel, so there is at
                // most one candidate. It still passes through the channel and pattern filter below
                // and can be rejected there.
                var build = await _portalApiClient.GetLatestBuildAsync(workload.PackageSource.EffectivePortalPackage, channel, cancellationToken);
                var package = PortalPackageSource.ToPackageInfo(build, workload.PackageSource.PackageId);
                candidates = package == null ? [] : [package];
            }
            else
            {
                string packageId;
                try
                {
                    // An explicit PackageId on the source wins over the per-type mapping. The
                    // inner try covers only this choice.
                    packageId = !string.IsNullOrEmpty(workload.PackageSource?.PackageId)
                        ? workload.PackageSource.PackageId
                        : GetPackageIdForWorkloadType(workload.Type);
                }
                catch (ArgumentException)
                {
                    // A type with no mapping returns null, outside the general failure handling,
                    // and LastUpdateCheck is not stamped.
                    return null;
                }

                // NuGet gives every published version; the filter below picks one.
                candidates = await _nuGetClient.GetPackageVersionsAsync(packageId, cancellationToken);
            }

            // A missing or unparsable CompatibleVersionPattern gives null, which places no
            // restriction on the versions.
            var compatible = VersionPattern.TryParse(Configuration.CompatibleVersionPattern ?? "", out var pattern) ? pattern : null;
            // Candidates must be on the channel and match the pattern, and the highest
            // SemanticVersion wins. With channel "beta", versions 2.0.0, 2.1.0-beta.1 and
            // 2.1.0-rc.1 leave 2.0.0 and 2.1.0-beta.1 in contention. With "production" only 2.0.0
            // remains.
            var newest = candidates
                .Where(p => IsOnChannel(p.SemanticVersion, channel) && (compatible == null || compatible.Matches(p.SemanticVersion)))
                .OrderByDescending(p => p.SemanticVersion)
                .FirstOrDefault();
            // The chosen package is recorded even when it is not newer than CurrentVersion. No
            // comparison is made in this method.
            if (newest != null)
            {
                info.AvailableVersion = newest.Version;
                info.PackageInfo = newest;
                info.PackageUrl = newest.DownloadUrl;
            }
            else
            {
                // Reached when the source returned nothing or every candidate was filtered out.
                info.StatusDetail = "No package found for this workload";
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Update check failed for workload {WorkloadId}", workloadId);
            info.UpdateCheckFailed = true;
            info.StatusDetail = $"Update check failed: {ex.Message}";
        }

        // Stamped after a success, an empty result or a caught failure. It is not stamped for
        // Monitor mode, unknown ids, unmapped types or cancellation.
        await _workloadRegistry.UpdateWorkloadStateAsync(workloadId, s => s.LastUpdateCheck = DateTime.UtcNow, cancellationToken);
        return info;
    }

    /// <summary>
    /// A release passes on every channel. A pre-release passes only on a channel other than
    /// "production" whose name starts its tag, compared case-insensitively. Channel "beta" takes
    /// "beta.3" but not "rc.1". Because this is a prefix test, channel "b" would also take
    /// "beta.3", and an empty channel name takes every pre-release.
    /// </summary>
    private static bool IsOnChannel(SemanticVersion version, string channel) =>
        string.IsNullOrEmpty(version.Prerelease)
        || (!string.Equals(channel, "production", StringComparison.OrdinalIgnoreCase)
            && version.Prerelease.StartsWith(channel, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Takes the update slot for <paramref name="key"/>: null while another update holds it. The
    /// returned source is cancelled with the caller's token, and disposing it frees the slot.
    /// </summary>
    private UpdateSlot? TryBeginUpdate(string key, CancellationToken cancellationToken)
    {
        // The slot is built before TryAdd so the add is a single atomic step. A losing slot is
        // disposed at once. Its Dispose removes the entry only when that entry's value is this
        // same instance, so it never evicts the holder.
        var slot = new UpdateSlot(this, key);
        if (!_updatesInProgress.TryAdd(key, slot))
        {
            slot.Dispose();
            return null;
        }

        // Linked only after winning the slot. Registering on a token that is already cancelled
        // runs Cancel immediately, so the returned token is cancelled from the start.
        slot.Link(cancellationToken);
        return slot;
    }

    /// <summary>
    /// A rollback is allowed until the new version has been started, and after that only when
    /// UpdateVerification.RollbackAfterStart is on.
    /// </summary>
    private bool CanAutoRollback(bool newVersionStarted) =>
        !newVersionStarted || Configuration.UpdateVerification.RollbackAfterStart;

    /// <summary>
    /// Reports to the caller's progress first, then broadcasts the status and then the percentage.
    /// A missing message falls back to the status name. Broadcasts are awaited, so a broadcast
    /// error reaches the calling update step.
    /// </summary>
    private async Task ReportProgressAsync(string workloadId, UpdateStatus status, IProgress<WorkloadUpdateProgress>? progress, string? message = null)
    {
        var percent = GetProgressPercentage(status);
        progress?.Report(new WorkloadUpdateProgress { WorkloadId = workloadId, Status = status, PercentComplete = percent, Message = message ?? status.ToString() });
        await _eventBroadcaster.BroadcastUpdateStatusChanged(workloadId, status);
        await _eventBroadcaster.BroadcastUpdateProgress(workloadId, percent);
    }

    /// <summary>
    /// Fixed stage percentages. RollingBack (50) sits below Verifying (90), so the bar can move
    /// back during a rollback. Completed, Failed and any other status map to 100.
    /// </summary>
    private static int GetProgressPercentage(UpdateStatus status) => status switch
    {
        UpdateStatus.Checking => 5,
        UpdateStatus.Downloading => 15,
        UpdateStatus.Stopping => 40,
        UpdateStatus.Installing => 55,
        UpdateStatus.Starting => 75,
        UpdateStatus.Verifying => 90,
        UpdateStatus.RollingBack => 50,
        _ => 100
    };

    /// <summary>
    /// Only logs, and returns a completed task so callers can await every step the same way.
    /// </summary>
    private Task LogUpdateStepAsync(string workloadId, string message)
    {
        _logger.LogInformation("Update {WorkloadId}: {Step}", workloadId, message);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Download progress, broadcast as the share of the download step it covers (15 to 40).
    /// </summary>
    private IProgress<int> CreateDownloadProgress(string workloadId, string? message = null)
    {
        // lastLogged belongs to this one progress instance, so each download starts its logging
        // again from zero.
        var lastLogged = -1;
        return new Progress<int>(percent =>
        {
            // Maps the download's 0–100 onto the 15–40 band with integer division: 0 gives 15, 50
            // gives 27 and 100 gives 40. The broadcast is started without being awaited.
            _ = _eventBroadcaster.BroadcastUpdateProgress(workloadId, GetProgressPercentage(UpdateStatus.Downloading) + percent / 4);
            // Logs once per 25-point band (0, 25, 50, 75, 100), so a download writes at most five
            // debug lines.
            if (percent / 25 > lastLogged)
            {
                lastLogged = percent / 25;
                _logger.LogDebug("{Message}: {Percent}%", message ?? $"Downloading {workloadId}", percent);
            }
        });
    }

    /// <summary>
    /// Polls every 500 ms. Refresh is needed because ServiceController caches Status; without it
    /// the loop would never see the stop. The deadline uses ServiceStartTimeoutSeconds and ends in
    /// a TimeoutException, and cancellation ends it through Task.Delay.
    /// </summary>
    private async Task WaitForServiceToStopAsync(string serviceName, CancellationToken cancellationToken)
    {
        using var service = new ServiceController(serviceName);
        var deadline = DateTime.UtcNow.AddSeconds(Configuration.ServiceStartTimeoutSeconds);
        while (service.Status != ServiceControllerStatus.Stopped)
        {
            if (DateTime.UtcNow > deadline) throw new System.TimeoutException($"Service {serviceName} did not stop");
            await Task.Delay(500, cancellationToken);
            service.Refresh();
        }
    }

    /// <summary>
    /// Waits while the state records a ProcessId and that process is still running. A null
    /// ProcessId ends the wait at once. The limit is a fixed 30 seconds, after which a
    /// TimeoutException is thrown.
    /// </summary>
    private async Task WaitForProcessToStopAsync(string workloadId, CancellationToken cancellationToken)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (_workloadRegistry.GetWorkloadState(workloadId).ProcessId is int pid && ProcessManager.IsProcessRunning(pid))
        {
            if (DateTime.UtcNow > deadline) throw new System.TimeoutException($"Process of {workloadId} did not exit");
            await Task.Delay(500, cancellationToken);
        }
    }

    /// <summary>
    /// Runs the probe with the first timeout (StartVerificationTimeoutSeconds by default); on
    /// failure restarts the workload up to StartRetryAttempts times, each probed with the retry
    /// timeout (RetryVerificationTimeoutSeconds by default).
    /// </summary>
    private async Task<bool> WaitForStartWithRetriesAsync(
        string workloadId,
        Func<TimeSpan, CancellationToken, Task<bool>> probe,
        CancellationToken cancellationToken,
        TimeSpan? firstTimeout = null,
        TimeSpan? retryTimeout = null)
    {
        // Settings are read once, so the attempt count and timeouts stay fixed for this wait.
        var verification = Configuration.UpdateVerification;
        if (await probe(firstTimeout ?? TimeSpan.FromSeconds(verification.StartVerificationTimeoutSeconds), cancellationToken))
            return true;

        // With StartRetryAttempts 2 there are at most three probes and two stop/start cycles. With
        // 0 there is a single probe. Errors from stopping or starting are not caught here.
        for (var attempt = 1; attempt <= verification.StartRetryAttempts; attempt++)
        {
            await LogUpdateStepAsync(workloadId, $"Not ready yet, restarting (attempt {attempt} of {verification.StartRetryAttempts})");
            await SupervisorService.StopWorkloadAsync(workloadId, false, cancellationToken);
            await SupervisorService.StartWorkloadAsync(workloadId, cancellationToken);
            if (await probe(retryTimeout ?? TimeSpan.FromSeconds(verification.RetryVerificationTimeoutSeconds), cancellationToken))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Ready: Running, with a healthy check from the Supervisor's monitoring since it started.
    /// </summary>
    private Task<bool> IsWorkloadReadyAsync(string workloadId, CancellationToken cancellationToken)
    {
        // The health check must be dated at or after StartTime, so a healthy result from before
        // the restart does not count. The state is read once, synchronously.
        var state = _workloadRegistry.GetWorkloadState(workloadId);
        return Task.FromResult(state.Status == WorkloadStatus.Running
            && state.LastHealthCheck.IsHealthy
            && state.LastHealthCheck.CheckTime >= state.StartTime);
    }

    private async Task<bool> WaitForProcessHealthyAsync(string workloadId, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // Readiness is tested before the deadline, so even a zero timeout gets one check. Running
        // out of time returns false rather than throwing.
        var deadline = DateTime.UtcNow + timeout;
        while (!await IsWorkloadReadyAsync(workloadId, cancellationToken))
        {
            if (DateTime.UtcNow >= deadline) return false;
            await Task.Delay(1000, cancellationToken);
        }

        return true;
    }

    /// <summary>
    /// A null workload gives false without waiting.
    /// </summary>
    private Task<bool> WaitForWorkloadReadyAsync(WorkloadDefinition? workload, TimeSpan timeout, CancellationToken cancellationToken) =>
        workload == null ? Task.FromResult(false) : WaitForProcessHealthyAsync(workload.Id, timeout, cancellationToken);

    /// <summary>
    /// Uses ServiceStartTimeoutSeconds as its own timeout rather than a caller-supplied one.
    /// </summary>
    private Task<bool> WaitForServiceToStartAsync(string workloadId, CancellationToken cancellationToken) =>
        WaitForProcessHealthyAsync(workloadId, TimeSpan.FromSeconds(Configuration.ServiceStartTimeoutSeconds), cancellationToken);

    /// <summary>
    /// Writes a warning with the error, then a short step entry in the update log.
    /// </summary>
    private async Task LogRollbackSkippedAsync(string workloadId, string? newVersion, string error)
    {
        _logger.LogWarning("Not rolling back {WorkloadId}: version {Version} has already run ({Error})", workloadId, newVersion, error);
        await LogUpdateStepAsync(workloadId, $"Rollback skipped: {newVersion} has already run");
    }

    /// <summary>
    /// Records the version a failed batch left installed, so the state shows what is on disk.
    /// </summary>
    private async Task PersistLeftInstalledVersionAsync(string workloadId, string? version, CancellationToken cancellationToken)
    {
        // A null or empty version leaves the recorded one untouched.
        if (string.IsNullOrEmpty(version)) return;
        await _workloadRegistry.UpdateWorkloadStateAsync(workloadId, s => s.Version = version, cancellationToken);
    }

    /// <summary>
    /// Passes no token, so cancelling the update does not stop this start. Start errors are logged
    /// and swallowed so the caller's failure path carries on.
    /// </summary>
    private async Task TryStartAfterSkippedRollbackAsync(string workloadId)
    {
        // A workload that is already Running is left alone.
        if (_workloadRegistry.GetWorkloadState(workloadId).Status == WorkloadStatus.Running) return;
        try
        {
            await SupervisorService.StartWorkloadAsync(workloadId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to start {WorkloadId} after a skipped rollback", workloadId);
        }
    }

    /// <summary>
    /// Starts dependents in the order given. One failure is logged and does not stop the rest. No
    /// token is passed, so a cancelled update still brings its dependents back.
    /// </summary>
    private async Task RestartStoppedDependentsAsync(IReadOnlyList<string> workloadIds)
    {
        foreach (var workloadId in workloadIds)
        {
            try
            {
                await SupervisorService.StartWorkloadAsync(workloadId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to restart dependent {WorkloadId} after update", workloadId);
            }
        }
    }

    /// <summary>
    /// Types without a mapping throw ArgumentException, which callers catch to mean that the type
    /// has no package.
    /// </summary>
    private static string GetPackageIdForWorkloadType(WorkloadType type) => type switch
    {
        WorkloadType.RavenDB => "DRADEREX.RavenDB",
        WorkloadType.EclipseServer => "DRADEREX.Eclipse.Server",
        WorkloadType.EclipseAgent => "DRADEREX.Eclipse.Agent",
        _ => throw new ArgumentException($"No package for workload type {type}", nameof(type))
    };

    /// <summary>
    /// The service executable inside an installed version folder.
    /// </summary>
    internal static string GetExecutableNameForWorkloadType(WorkloadType type) => type switch
    {
        WorkloadType.RavenDB => Path.Combine("Server", "Raven.Server.exe"),
        WorkloadType.EclipseServer => "DRADEREX.Eclipse.Server.exe",
        WorkloadType.EclipseAgent => "DRADEREX.Eclipse.Agent.exe",
        _ => throw new ArgumentException($"No executable for workload type {type}", nameof(type))
    };

    /// <summary>
    /// A null or empty service name gives null without asking ProcessManager.
    /// </summary>
    private string? GetCurrentServiceBinaryPath(string? serviceName) =>
        string.IsNullOrEmpty(serviceName) ? null : ProcessManager.GetServiceBinaryPath(serviceName);

    /// <summary>
    /// Only RavenDB has a step; these names are used for logging only.
    /// </summary>
    private static IReadOnlyList<string> GetPostInstallSteps(WorkloadType type) =>
        type == WorkloadType.RavenDB ? ["Disable RavenDB server garbage collection"] : [];

    /// <summary>
    /// Logs each step name, then does the RavenDB work. Other types do nothing here.
    /// </summary>
    private async Task RunPostInstallStepsAsync(WorkloadType type, string installPath, string workloadId)
    {
        foreach (var step in GetPostInstallSteps(type))
        {
            await LogUpdateStepAsync(workloadId, step);
        }

        if (type == WorkloadType.RavenDB)
        {
            await RunRavenDbPostInstallAsync(installPath);
        }
    }

    /// <summary>
    /// Takes the recorded Version, then the active install, then external detection. Each later
    /// source is awaited only when the earlier ones gave null.
    /// </summary>
    private async Task<string?> ResolveVersionForRedeployAsync(WorkloadDefinition workload, string workloadId, CancellationToken cancellationToken) =>
        _workloadRegistry.GetWorkloadState(workloadId).Version
        ?? await _installationManager.GetCurrentVersionAsync(workloadId)
        ?? await _externalVersionDetector.DetectVersionAsync(workload, cancellationToken);

    /// <summary>
    /// Creates the target folder. File.Create truncates any earlier file at the same path.
    /// </summary>
    private async Task DownloadFileAsync(string url, string destinationPath, IProgress<int>? progress, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
        using var client = _httpClientFactory.CreateClient("Download");
        // ResponseHeadersRead lets the body stream in 80 KB chunks instead of being buffered
        // whole. A non-success status throws before any file is written.
        using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        var length = response.Content.Headers.ContentLength;
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
        await using var target = File.Create(destinationPath);
        var buffer = new byte[81920];
        long total = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            total += read;
            // Progress is reported only when Content-Length is known and positive. With length
            // 1000 and 250 bytes read, it reports 25. The product is computed in long, so large
            // files do not overflow.
            if (length > 0) progress?.Report((int)(total * 100 / length.Value));
        }
    }

    /// <summary>
    /// Brings a workload installed in place (FixedInstallPath) that this update depends on up to
    /// the manifest's minimum: downloads its bundle, checks the hash, stops it, installs over it
    /// and starts it again. Nothing is done when it is already recent enough.
    /// </summary>
    private async Task<bool> UpdateDirectDownloadDependencyAsync(string dependencyId, DependencyRequirement requirement, IProgress<WorkloadUpdateProgress>? progress, CancellationToken cancellationToken)
    {
        // Needs a registered dependency with a FixedInstallPath and a DownloadUrl, or it fails
        // with false.
        var dependency = _workloadRegistry.GetWorkload(dependencyId);
        if (dependency == null || string.IsNullOrEmpty(dependency.FixedInstallPath) || string.IsNullOrEmpty(requirement.DownloadUrl))
        {
            _logger.LogError("Dependency {DependencyId} is not a workload installed in place", dependencyId);
            return false;
        }

        var installed = _workloadRegistry.GetWorkloadState(dependencyId).Version;
        // Skips the update only when both the installed and minimum versions parse and installed
        // is at least minimum. For example, 5.4.2 against 5.4.0 returns true. If either does not
        // parse, the bundle is downloaded.
        if (SemanticVersion.TryParse(installed ?? "", out var current) && current != null
            && SemanticVersion.TryParse(requirement.MinimumVersion ?? "", out var minimum) && minimum != null
            && current.CompareTo(minimum) >= 0)
        {
            return true;
        }

        // Takes the version from the download URL's blob name, else the minimum, else "0.0.0". It
        // names the file and is recorded on success.
        var version = PortalPackageSource.VersionFromBlobName(requirement.DownloadUrl, dependency.PackageSource?.PackageId ?? dependencyId)
            ?? requirement.MinimumVersion ?? "0.0.0";
        var packagePath = Path.Combine(Configuration.WorkloadsDirectory, ".downloads", $"{dependencyId}-{version}.zip");
        try
        {
            await ReportProgressAsync(dependencyId, UpdateStatus.Downloading, progress);
            await DownloadFileAsync(requirement.DownloadUrl, packagePath, CreateDownloadProgress(dependencyId), cancellationToken);
            // Skipped when no hash is given. The hex digest is compared case-insensitively. The
            // file handle is scoped to this block, so it is closed before the install reads the
            // bundle.
            if (!string.IsNullOrEmpty(requirement.Sha256))
            {
                await using var file = File.OpenRead(packagePath);
                var hash = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(file, cancellationToken));
                if (!hash.Equals(requirement.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException($"Checksum mismatch for {dependencyId} bundle");
            }

            // Dependents stopped along with the dependency are restarted after it starts again.
            var stopped = await SupervisorService.StopWorkloadForUpdateAsync(dependencyId, cancellationToken);
            await ReportProgressAsync(dependencyId, UpdateStatus.Installing, progress);
            var install = await _installationManager.InstallInPlaceAsync(dependencyId, version, packagePath, dependency.FixedInstallPath, cancellationToken);
            // Post-install steps and the new version are recorded only on a successful install.
            if (install.Success)
            {
                await RunPostInstallStepsAsync(dependency.Type, dependency.FixedInstallPath, dependencyId);
                await _workloadRegistry.UpdateWorkloadStateAsync(dependencyId, s => s.Version = version, cancellationToken);
            }

            // Starts the dependency again whether or not the install succeeded.
            await SupervisorService.StartWorkloadAsync(dependencyId, cancellationToken);
            await RestartStoppedDependentsAsync(stopped);
            await ReportProgressAsync(dependencyId, install.Success ? UpdateStatus.Completed : UpdateStatus.Failed, progress);
            return install.Success;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Failed to update dependency {DependencyId}", dependencyId);
            return false;
        }
        finally
        {
            // File.Delete does nothing for a missing file. Only IOException is ignored here.
            try { File.Delete(packagePath); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Batch install of one versioned workload: installs the package (already downloaded, or
    /// downloaded now), activates it and repoints a service at it. Returns the service's previous
    /// binary path for a rollback.
    /// </summary>
    private async Task<(bool Success, string? PreviousVersionPath, string? InstalledVersion, string? ErrorMessage)> InstallVersionedWorkloadAsync(
        WorkloadDefinition workload,
        NuGetPackageInfo package,
        string version,
        CancellationToken cancellationToken,
        string? downloadedPackagePath)
    {
        // Failures come back in the tuple rather than being thrown, except for cancellation. A
        // non-null downloadedPackagePath skips the download, and the package file is not deleted
        // here.
        try
        {
            var packagePath = downloadedPackagePath ?? await _nuGetClient.DownloadPackageAsync(
                package, Path.Combine(Configuration.WorkloadsDirectory, ".downloads"), CreateDownloadProgress(workload.Id), cancellationToken);
            var install = await _installationManager.InstallVersionAsync(workload.Id, version, packagePath, cancellationToken);
            if (!install.Success) return (false, null, version, install.ErrorMessage);

            // Activation comes right after the install, before the service is repointed at the new
            // folder.
            var activation = await _installationManager.ActivateNextVersionAsync(workload.Id);
            if (!activation.Success) return (false, null, version, activation.ErrorMessage);

            string? previousPath = null;
            // Workloads without a ServiceName are not repointed and return a null previous path.
            // When repointing fails, the previous path is still returned so the caller can restore
            // it.
            if (!string.IsNullOrEmpty(workload.ServiceName))
            {
                previousPath = GetCurrentServiceBinaryPath(workload.ServiceName);
                var newPath = Path.Combine(install.InstallationPath, GetExecutableNameForWorkloadType(workload.Type));
                if (!await ProcessManager.UpdateServiceBinaryPathAsync(workload.ServiceName, newPath))
                    return (false, previousPath, version, $"Could not point service {workload.ServiceName} at {newPath}");
            }

            await RunPostInstallStepsAsync(workload.Type, install.InstallationPath, workload.Id);
            return (true, previousPath, version, null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return (false, null, version, ex.Message);
        }
    }

    /// <summary>
    /// Updates a Managed service installed in place (FixedInstallPath): stops it with its
    /// dependents, installs the new bundle over it, starts it and verifies it. A bundle installed
    /// over the old one cannot be rolled back.
    /// </summary>
    private async Task<WorkloadUpdateResult> UpdateDirectDownloadWorkloadAsync(WorkloadDefinition workload, IProgress<WorkloadUpdateProgress>? progress, CancellationToken cancellationToken)
    {
        var result = new WorkloadUpdateResult { WorkloadId = workload.Id };
        await ReportProgressAsync(workload.Id, UpdateStatus.Checking, progress);
        var update = await CheckForUpdateAsync(workload.Id, cancellationToken);
        // No update when the check returned null, has no available version, or has no download
        // URL. A Monitor workload, for example, fails here with "Externally updated (Monitor
        // mode)".
        if (update == null || !update.UpdateAvailable || string.IsNullOrEmpty(update.PackageUrl))
        {
            result.ErrorMessage = update?.StatusDetail ?? "No update available";
            return result;
        }

        result.PreviousVersion = update.CurrentVersion;
        result.NewVersion = update.AvailableVersion;
        var packagePath = Path.Combine(Configuration.WorkloadsDirectory, ".downloads", $"{workload.Id}-{update.AvailableVersion}.zip");
        // Starts empty so the finally block can run when a failure happens before anything was
        // stopped.
        IReadOnlyList<string> stopped = [];
        try
        {
            await ReportProgressAsync(workload.Id, UpdateStatus.Downloading, progress);
            await DownloadFileAsync(update.PackageUrl, packagePath, CreateDownloadProgress(workload.Id), cancellationToken);

            await ReportProgressAsync(workload.Id, UpdateStatus.Stopping, progress);
            // Waiting for the Windows service comes after the Supervisor stop, because the bundle
            // is installed over files the running service uses. ServiceName and FixedInstallPath
            // are assumed set for this path.
            stopped = await SupervisorService.StopWorkloadForUpdateAsync(workload.Id, cancellationToken);
            await WaitForServiceToStopAsync(workload.ServiceName!, cancellationToken);

            await ReportProgressAsync(workload.Id, UpdateStatus.Installing, progress);
            var install = await _installationManager.InstallInPlaceAsync(workload.Id, update.AvailableVersion, packagePath, workload.FixedInstallPath!, cancellationToken);
            // Thrown so that one catch handles every failure stage in the same way.
            if (!install.Success) throw new InvalidOperationException($"Installation failed: {install.ErrorMessage}");
            await RunPostInstallStepsAsync(workload.Type, workload.FixedInstallPath!, workload.Id);

            await ReportProgressAsync(workload.Id, UpdateStatus.Starting, progress);
            await SupervisorService.StartWorkloadAsync(workload.Id, cancellationToken);
            await ReportProgressAsync(workload.Id, UpdateStatus.Verifying, progress);
            // The probe ignores the timeout it is offered and always waits for
            // ServiceStartTimeoutSeconds.
            if (!await WaitForStartWithRetriesAsync(workload.Id, (_, ct) => WaitForServiceToStartAsync(workload.Id, ct), cancellationToken))
                throw new InvalidOperationException("Workload did not start after the update");

            // The version is recorded only after verification has passed.
            await _workloadRegistry.UpdateWorkloadStateAsync(workload.Id, s =>
            {
                s.Version = update.AvailableVersion;
                s.LastUpdate = s.UpdatedAt = DateTimeOffset.UtcNow;
            }, cancellationToken);
            await ReportProgressAsync(workload.Id, UpdateStatus.Completed, progress);
            result.Success = true;
            result.CompletedAt = DateTime.UtcNow;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Update of {WorkloadId} failed", workload.Id);
            result.ErrorMessage = ex.Message;
            // No rollback on this path. The workload is started only if it is not already Running.
            await TryStartAfterSkippedRollbackAsync(workload.Id);
            await ReportProgressAsync(workload.Id, UpdateStatus.Failed, progress);
        }
        finally
        {
            // Runs after the catch has reported Failed. The bundle is deleted first, then
            // dependents are restarted.
            try { File.Delete(packagePath); } catch (IOException) { }
            await RestartStoppedDependentsAsync(stopped);
        }

        return result;
    }

    /// <summary>
    /// A held update slot; disposing it frees the slot.
    /// </summary>
    private sealed class UpdateSlot : CancellationTokenSource
    {
        /// <summary>
        /// The service whose _updatesInProgress entry this slot removes on disposal.
        /// </summary>
        private readonly WorkloadUpdateService _owner;
        private readonly string _key;
        /// <summary>
        /// Kept so Dispose can unregister it. Otherwise the caller's token could later call Cancel
        /// on a disposed source.
        /// </summary>
        private CancellationTokenRegistration _link;

        public UpdateSlot(WorkloadUpdateService owner, string key)
        {
            _owner = owner;
            _key = key;
        }

        /// <summary>
        /// Cancelling the caller's token cancels this source, so work using the slot's token stops
        /// too.
        /// </summary>
        public void Link(CancellationToken cancellationToken) => _link = cancellationToken.Register(Cancel);

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Removes the entry only when it still maps the key to this instance, which is how
                // a slot that lost TryAdd leaves the winner in place.
                _link.Dispose();
                _owner._updatesInProgress.TryRemove(new KeyValuePair<string, UpdateSlot>(_key, this));
            }

            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Reinstalls the version the service already runs from NuGet as a versioned install and
    /// repoints the service at it. The workload then continues as managed.
    /// </summary>
    public async Task<WorkloadUpdateResult> AdoptCurrentVersionAsync(
        string workloadId,
        IProgress<WorkloadUpdateProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var result = new WorkloadUpdateResult
        {
            WorkloadId = workloadId,
        };

        string? oldBinaryPath = null;
        bool serviceBinaryUpdated = false;
        IReadOnlyList<string> previouslyRunningDependentIds = Array.Empty<string>();

        // Declared before the try, so the slot is freed only after the finally block has restarted
        // dependents.
        using var linkedCts = TryBeginUpdate(workloadId, cancellationToken);
        if (linkedCts == null)
        {
            result.Success = false;
            result.ErrorMessage = $"An update for '{workloadId}' is already in progress";
            _logger.LogWarning(
                "Rejected request for {WorkloadId}: an update is already running",
                workloadId);
            return result;
        }
        // From here on, every step uses the slot's token, which the caller's token also cancels.
        cancellationToken = linkedCts.Token;

        try
        {
            // ─── Step 1: Detect the actual current version ────────────────────
            var workload = _workloadRegistry.GetWorkload(workloadId);

            // The early returns are inside the try, so the finally block runs, with an empty
            // dependent list.
            if (workload == null)
            {
                result.Success = false;
                result.ErrorMessage = $"Workload '{workloadId}' not found";
                return result;
            }

            if (string.IsNullOrEmpty(workload.ServiceName))
            {
                result.Success = false;
                result.ErrorMessage = "Workload has no ServiceName configured";
                return result;
            }

            _logger.LogInformation(
                "Starting version adoption for workload {WorkloadId} (Monitor → Managed)",
                workloadId);

            // Detect the version that's actually running
            var detectedVersion = await _externalVersionDetector.DetectVersionAsync(workload, cancellationToken);

            // If detection failed, fall back to the registered version.
            var state = _workloadRegistry.GetWorkloadState(workloadId);
            // A detected version wins over the recorded one.
            var currentVersion = detectedVersion
                                 ?? state?.Version;

            if (string.IsNullOrEmpty(currentVersion))
            {
                _logger.LogWarning(
                    "Cannot detect current version for {WorkloadId}, skipping adoption. " +
                    "The workload will continue running until a newer NuGet version appears.",
                    workloadId);

                result.Success = false;
                result.ErrorMessage = "Cannot detect current version";
                return result;
            }

            result.PreviousVersion = currentVersion;
            // PreviousVersion and NewVersion are the same because no version change takes place.
            result.NewVersion = currentVersion; // Same version - just adopting it

            // Get the NuGet package ID for this workload type
            string packageId;
            try
            {
                // Uses only the per-type mapping, not any PackageId set on the workload's source.
                packageId = GetPackageIdForWorkloadType(workload.Type);
            }
            catch (ArgumentException)
            {
                _logger.LogWarning(
                    "No NuGet package mapping for workload type {Type}, skipping adoption",
                    workload.Type);

                result.Success = false;
                result.ErrorMessage = $"No NuGet package mapping for workload type: {workload.Type}";
                return result;
            }

            await ReportProgressAsync(workloadId, UpdateStatus.Checking, progress);

            // Find the package on NuGet
            var packageInfo = await _nuGetClient.FindPackageByExactVersionAsync(packageId, currentVersion, cancellationToken);
            if (packageInfo == null)
            {
                // Not on NuGet - the running binary is left as it is
                _logger.LogWarning(
                    "Version {Version} of {PackageId} not found on NuGet. " +
                    "The workload will continue running the current binary until a newer version appears.",
                    currentVersion,
                    packageId);

                result.Success = false;
                result.ErrorMessage = $"Version {currentVersion} not available on NuGet";
                return result;
            }

            // ─── Step 2: Download and install the SAME version ─────────────
            await ReportProgressAsync(workloadId, UpdateStatus.Downloading, progress);

            var downloadDir = Path.Combine(Configuration.WorkloadsDirectory, ".downloads");
            Directory.CreateDirectory(downloadDir);

            var packagePath = await _nuGetClient.DownloadPackageAsync(
                packageInfo,
                downloadDir,
                CreateDownloadProgress(workloadId, "Downloading current version"),
                cancellationToken);

            await ReportProgressAsync(workloadId, UpdateStatus.Installing, progress);

            // Download and install happen while the service still runs. It is stopped only once
            // the new files are in place.
            var installResult = await _installationManager.InstallVersionAsync(
                workloadId,
                currentVersion,
                packagePath,
                cancellationToken);

            if (!installResult.Success)
            {
                throw new InvalidOperationException($"Installation failed: {installResult.ErrorMessage}");
            }

            var executableName = GetExecutableNameForWorkloadType(workload.Type);
            var newBinaryPath = Path.Combine(installResult.InstallationPath, executableName);

            // ─── Step 3: Stop, back up, swap binary, start ────────────────────
            oldBinaryPath = GetCurrentServiceBinaryPath(workload.ServiceName);

            // Stop the workload (and its dependents) for update.
            await ReportProgressAsync(workloadId, UpdateStatus.Stopping, progress);
            previouslyRunningDependentIds = await SupervisorService
                .StopWorkloadForUpdateAsync(workloadId, cancellationToken);
            await WaitForServiceToStopAsync(workload.ServiceName, cancellationToken);

            // Activate the new version (backup old → active directory)
            var activation = await _installationManager.ActivateNextVersionAsync(workloadId);
            if (!activation.Success)
            {
                throw new InvalidOperationException($"Version activation failed: {activation.ErrorMessage}");
            }

            // Update the service binary path to point to the new binary
            var binaryUpdated = await ProcessManager.UpdateServiceBinaryPathAsync(
                workload.ServiceName,
                newBinaryPath);

            if (!binaryUpdated)
            {
                throw new InvalidOperationException(
                    $"Failed to update service binary path for {workload.ServiceName}");
            }

            // Binary path is now updated - from this point on, rollback is dangerous
            serviceBinaryUpdated = true;

            // Run post-install steps
            await RunPostInstallStepsAsync(workload.Type, installResult.InstallationPath, workloadId);

            // Start the workload again
            await ReportProgressAsync(workloadId, UpdateStatus.Starting, progress);
            // No token is passed, so cancelling does not abort the start itself.
            await SupervisorService.StartWorkloadAsync(workloadId, ct: default);

            // Wait for the workload to become healthy - this is the critical gate.
            // The state is only stamped to this version AFTER the health check passes.
            await ReportProgressAsync(workloadId, UpdateStatus.Verifying, progress);

            // The probe honours the first and retry timeouts that it is given.
            var healthy = await WaitForStartWithRetriesAsync(
                workloadId,
                (timeout, ct) => WaitForProcessHealthyAsync(workloadId, timeout, ct),
                cancellationToken);

            if (!healthy)
            {
                // Health check failed - trigger rollback by throwing
                throw new InvalidOperationException("Workload failed health check after version adoption");
            }

            // Health check passed - NOW stamp the version as a fact
            await _workloadRegistry.UpdateWorkloadStateAsync(workloadId, state =>
            {
                state.Version = currentVersion;
                state.LastUpdate = DateTimeOffset.UtcNow;
                state.UpdatedAt = DateTimeOffset.UtcNow;
            }, cancellationToken);

            await ReportProgressAsync(workloadId, UpdateStatus.Completed, progress);

            result.Success = true;
            result.CompletedAt = DateTime.UtcNow;

            _logger.LogInformation(
                "Successfully adopted version {Version} for workload {WorkloadId}",
                currentVersion,
                workloadId);

            // Cleanup temp download
            try
            {
                // Only the success path deletes the package, and any delete error is ignored.
                File.Delete(packagePath);
            }
            catch
            {
                // Best effort
            }

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error adopting version for workload {WorkloadId}", workloadId);

            result.Success = false;
            result.ErrorMessage = ex.Message;
            result.CompletedAt = DateTime.UtcNow;

            // If we crashed after updating the service binary path, rollback is dangerous.
            if (CanAutoRollback(serviceBinaryUpdated))
            {
                // Safe to auto-rollback - binary path still points to old version
                await ReportProgressAsync(workloadId, UpdateStatus.RollingBack, progress);

                try
                {
                    // Read again because the try block's local is out of scope here. A null
                    // workload skips repointing the service.
                    var workload = _workloadRegistry.GetWorkload(workloadId);
                    // Restores the previous installed version. The service path is put back only
                    // when the old path was known.
                    var rollbackResult = await _installationManager.RollbackAsync(workloadId);

                    if (rollbackResult.Success)
                    {
                        _logger.LogInformation("Rolled back adoption for {WorkloadId}", workloadId);

                        if (!string.IsNullOrEmpty(oldBinaryPath) && !string.IsNullOrEmpty(workload?.ServiceName))
                        {
                            await ProcessManager.UpdateServiceBinaryPathAsync(
                                workload.ServiceName,
                                oldBinaryPath);
                        }

                        // No token is passed, so the start runs even when the update was
                        // cancelled.
                        await SupervisorService.StartWorkloadAsync(workloadId, ct: default);
                    }
                    else
                    {
                        _logger.LogError(
                            "Rollback failed for {WorkloadId}: {Error}",
                            workloadId,
                            rollbackResult.ErrorMessage);

                        // An error from this start is ignored. A failed rollback still tries to
                        // bring the workload back up.
                        try
                        {
                            await SupervisorService.StartWorkloadAsync(workloadId, ct: default);
                        }
                        catch
                        {
                            // Best effort
                        }
                    }
                }
                catch (Exception rollbackEx)
                {
                    _logger.LogError(rollbackEx, "Exception during rollback for {WorkloadId}", workloadId);
                }
            }
            else
            {
                // Service binary was already updated - DO NOT automatically rollback
                // Manual intervention required
                await LogRollbackSkippedAsync(workloadId, result.NewVersion, ex.Message);
                // Tells the caller that the new version stays in place despite the failure.
                result.RollbackSkipped = true;

                // Try to start the workload again; if this fails, the workload
                // stays down and manual intervention is required.
                await TryStartAfterSkippedRollbackAsync(workloadId);
            }

            // Reported after either branch, just before the failed result is returned.
            await ReportProgressAsync(workloadId, UpdateStatus.Failed, progress);

            return result;
        }
        finally
        {
            // Stopped dependents are restarted regardless of outcome so a failed
            // update doesn't leave the system half-down.
            await RestartStoppedDependentsAsync(previouslyRunningDependentIds);
        }
    }
}
