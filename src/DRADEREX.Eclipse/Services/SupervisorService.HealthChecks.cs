/*
 * Runs one health check for a supervised workload and turns the outcome into registry state,
 * broadcasts, telemetry and, when warranted, a restart. A per-workload semaphore, taken without
 * waiting, keeps checks for the same workload from overlapping. The definition is re-read from the
 * registry, and the configured check type (HTTP probe, process lookup, service status or none)
 * fills a HealthCheckResult that is stored as the state's LastHealthCheck. The reported health is
 * then compared with the value kept in _lastReportedHealthStatus to log and broadcast transitions
 * and to start dependents. Outside the startup grace period, a critical failure or enough
 * consecutive failures lead to HandleWorkloadRestartAsync, unless the result is unrecoverable or a
 * restart hold is active.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using DRADEREX.Eclipse.Models;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace DRADEREX.Eclipse.Services;

public partial class SupervisorService : BackgroundService, ISupervisorService
{
    /// <summary>
    /// Returns without storing anything when it is already cancelled, when another check holds the
    /// lock, when the workload has left the registry, or on the shutdown paths for HTTP. On an
    /// unexpected exception it still stores a failed result.
    /// </summary>
    private async Task PerformHealthCheckAsync(WorkloadDefinition workload, CancellationToken cancellationToken)
    {
        // Skip health check if cancellation is already requested
        if (cancellationToken.IsCancellationRequested)
        {
            _logger.LogDebug("Health check for {WorkloadId} cancelled due to shutdown", workload.Id);
            return;
        }
        
        // Use per-workload locking to prevent overlapping health checks
        var healthCheckSemaphore = _healthCheckSemaphores.GetOrAdd(workload.Id, _ => new SemaphoreSlim(1, 1));
        
        // A zero timeout makes WaitAsync return false at once if the semaphore is held. A slow
        // check, such as an HTTP probe waiting on its timeout, therefore causes later checks for
        // the same workload to be dropped rather than queued. GetOrAdd creates one semaphore per
        // workload id, and this method never removes it.
        bool lockAcquired = await healthCheckSemaphore.WaitAsync(0, cancellationToken);
        if (!lockAcquired)
        {
            _logger.LogDebug("Health check for {WorkloadId} skipped - another health check is already in progress", workload.Id);
            return;
        }
        
        // The try/finally starts only after the lock is acquired, so every return below still
        // releases the semaphore. Those returns include the registry miss, the unrecoverable path
        // and the restart-hold path.
        try
        {
            // The stopwatch starts before the registry lookup and the type switch. ResponseTimeMs
            // therefore covers the whole check, not only the network call.
            var stopwatch = Stopwatch.StartNew();
            var result = new HealthCheckResult();

            try
            {
                // Re-reading picks up configuration changes made after the caller captured its
                // definition. The parameter is overwritten, so every later step, including the
                // restart call, uses this fresh copy.
                var freshWorkload = _workloadRegistry.GetWorkload(workload.Id);
                if (freshWorkload == null)
                {
                    _logger.LogWarning("Workload {WorkloadId} not found in registry during health check", workload.Id);
                    return;
                }
                workload = freshWorkload;
                
                if (workload.HealthCheck == null)
                {
                    _logger.LogWarning("Health check configuration is null for workload {WorkloadId}. This indicates defaults were not applied properly during loading.", workload.Id);
                }
                
                // A missing configuration falls back to the None type. Non-hosted workloads then
                // go to the service-status check or Unknown, and hosted ones to the check that
                // their tracked process is running.
                var healthCheck = workload.HealthCheck ?? new HealthCheckConfig { Type = HealthCheckType.None, IntervalSeconds = 10 };

                // ==================== GRACE PERIOD & RETRY LOGIC ====================
                // Check if we're still within the startup grace period.
                // This prevents false failures during the normal startup window (like DRADEREX.Host)
                // and allows the supervisor to retry rather than immediately escalating to restarts.
                var workloadState = _workloadRegistry.GetWorkloadState(workload.Id);
                // Example: with StartupGracePeriodSeconds = 30 and a start 12 s ago,
                // isInGracePeriod is true. The check still runs and its result is stored and
                // broadcast, but the restart section at the end is skipped. Without a StartTime
                // the workload is never in grace.
                bool isInGracePeriod = false;
                TimeSpan? gracePeriodElapsed = null;
                
                if (workloadState.StartTime.HasValue)
                {
                    var timeSinceStart = DateTime.UtcNow - workloadState.StartTime.Value;
                    gracePeriodElapsed = timeSinceStart;
                    
                    if (timeSinceStart.TotalSeconds < healthCheck.StartupGracePeriodSeconds)
                    {
                        isInGracePeriod = true;
                        
                        // Log, but don't trigger restarts during grace period
                        _logger.LogTrace("Workload {WorkloadId} is in startup grace period ({Elapsed:F1}/{Grace} seconds)",
                            workload.Id, timeSinceStart.TotalSeconds, healthCheck.StartupGracePeriodSeconds);
                        
                        // Still perform the check for telemetry/logging purposes, but don't trigger restarts
                        // This gives us visibility into whether the service is coming up properly
                    }
                }

                // Each branch sets IsHealthy and HealthStatus on the shared result. The steps
                // after the switch only read those two fields, plus ErrorMessage, IsRecoverable,
                // FailureReason and FailedDependency.
                switch (healthCheck.Type)
                {
                    case HealthCheckType.Http:
                    {
                        // An Http check without an endpoint breaks out with the result exactly as
                        // constructed. The stored outcome then rests on HealthCheckResult's own
                        // initial values.
                        if (string.IsNullOrEmpty(healthCheck.HttpEndpoint))
                        {
                            break;
                        }

                        if (cancellationToken.IsCancellationRequested)
                        {
                            _logger.LogDebug("Skipping HTTP health check for {WorkloadId} - shutdown requested", workload.Id);
                            return;
                        }
                        
                        HttpClient client;
                        try
                        {
                            // ObjectDisposedException here means the client factory's provider is
                            // already torn down. The check ends without storing a result.
                            client = _httpClientFactory.CreateClient("HealthCheck");
                        }
                        catch (ObjectDisposedException)
                        {
                            _logger.LogDebug("Cannot create HTTP client for health check - service provider disposed");
                            return;
                        }
                        
                        // Timeout order: a positive TimeoutSeconds wins. Otherwise non-hosted
                        // workloads get 3 seconds, and hosted workloads keep the named client's
                        // configured timeout. Example: TimeoutSeconds = 0 on a hosted workload
                        // leaves the client's timeout unchanged.
                        if (healthCheck.TimeoutSeconds > 0)
                        {
                            client.Timeout = TimeSpan.FromSeconds(healthCheck.TimeoutSeconds);
                        }
                        else if (workload.UpdateMode != WorkloadUpdateMode.Hosted)
                        {
                            client.Timeout = TimeSpan.FromSeconds(3);
                        }
                        
                        try
                        {
                            using var httpCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                            if (cancellationToken.IsCancellationRequested)
                            {
                                httpCts.CancelAfter(TimeSpan.FromMilliseconds(500));
                            }
                            
                            // If the client timeout expires while the caller's token is still
                            // live, this throws TaskCanceledException. The timeout catch below
                            // handles that case.
                            var response = await client.GetAsync(healthCheck.HttpEndpoint, httpCts.Token);
                            // IsHealthy comes from the status code alone. The JSON body only
                            // adjusts HealthStatus, recoverability and messages. A 200 response
                            // whose body says "Unhealthy" therefore still counts as healthy and
                            // maps to Healthy further down.
                            result.IsHealthy = response.IsSuccessStatusCode;
                            
                            if (response.IsSuccessStatusCode)
                            {
                                // These two workload ids skip body parsing and are reported
                                // Healthy on any success code.
                                if (workload.Id == "ravendb" || workload.Id == "eclipse-agent")
                                {
                                    result.HealthStatus = "Healthy";
                                }
                                else
                                {
                                    try
                                    {
                                        var jsonContent = await response.Content.ReadAsStringAsync(cancellationToken);
                                        
                                        // Any exception in this parsing block lands in the bare
                                        // catch below and resets HealthStatus to "Healthy". That
                                        // includes invalid JSON, a non-object root, or a
                                        // "recoverable" value that is not a boolean, and it
                                        // overwrites a "Degraded" status already read.
                                        using var doc = JsonDocument.Parse(jsonContent);
                                        var root = doc.RootElement;
                                        
                                        if (root.TryGetProperty("status", out var statusElement))
                                        {
                                            // A JSON null status becomes "Healthy". A non-string
                                            // value throws and also ends up as "Healthy" through
                                            // the catch.
                                            result.HealthStatus = statusElement.GetString() ?? "Healthy";
                                        }
                                        
                                        if (root.TryGetProperty("entries", out var entries))
                                        {
                                            // Entries are visited in document order, and later
                                            // entries overwrite the three failure fields of
                                            // earlier ones. The loop stops at the first entry with
                                            // data whose recoverable is false, so that entry's
                                            // reason and dependency are kept. Example: entry A
                                            // {recoverable: true, failureReason: "x"} then B
                                            // {recoverable: false, failureReason: "y"} leaves
                                            // IsRecoverable false and FailureReason "y". Entries
                                            // without a data object change nothing.
                                            foreach (var entry in entries.EnumerateObject())
                                            {
                                                var entryValue = entry.Value;
                                                if (entryValue.TryGetProperty("data", out var data))
                                                {
                                                    if (data.TryGetProperty("recoverable", out var recoverableElement))
                                                    {
                                                        result.IsRecoverable = recoverableElement.GetBoolean();
                                                    }
                                                    if (data.TryGetProperty("failureReason", out var failureReasonElement))
                                                    {
                                                        result.FailureReason = failureReasonElement.GetString();
                                                    }
                                                    if (data.TryGetProperty("dependency", out var dependencyElement))
                                                    {
                                                        result.FailedDependency = dependencyElement.GetString();
                                                    }
                                                    
                                                    if (result.IsRecoverable == false)
                                                        break;
                                                }
                                            }
                                            
                                            // Alert titles are gathered only when the overall
                                            // status is Degraded (any case) and the entries
                                            // contain an "Alerts" entry with a data object.
                                            // Example: two alerts titled "Disk low" and "Queue
                                            // full" give ErrorMessage "Alerts: Disk low; Queue
                                            // full". Empty or missing titles are skipped.
                                            if (result.HealthStatus.Equals("Degraded", StringComparison.OrdinalIgnoreCase) &&
                                                entries.TryGetProperty("Alerts", out var alertsEntry) &&
                                                alertsEntry.TryGetProperty("data", out var alertsData))
                                            {
                                                var alertTitles = new List<string>();
                                                foreach (var alert in alertsData.EnumerateObject())
                                                {
                                                    var alertValue = alert.Value;
                                                    if (alertValue.TryGetProperty("title", out var titleElement))
                                                    {
                                                        var title = titleElement.GetString();
                                                        if (!string.IsNullOrEmpty(title))
                                                        {
                                                            alertTitles.Add(title);
                                                        }
                                                    }
                                                }
                                                if (alertTitles.Any())
                                                {
                                                    result.ErrorMessage = $"Alerts: {string.Join("; ", alertTitles)}";
                                                }
                                            }
                                        }
                                    }
                                    catch
                                    {
                                        result.HealthStatus = "Healthy";
                                    }
                                }
                            }
                            else
                            {
                                // The message uses the HttpStatusCode name, so a 503 response
                                // gives "HTTP ServiceUnavailable".
                                result.HealthStatus = "Unhealthy";
                                result.ErrorMessage = $"HTTP {response.StatusCode}";
                            }
                        }
                        catch (HttpRequestException ex) when (ex.InnerException is System.Net.Sockets.SocketException socketEx)
                        {
                            // Connection refused (errno 111 on Linux / error 10061 on Windows)
                            // This means the service is NOT running - not "unhealthy" but "stopped"
                            if (workload.UpdateMode != WorkloadUpdateMode.Hosted && string.IsNullOrEmpty(workload.ServiceName))
                            {
                                // For non-hosted mode workloads with no process management,
                                // report as "Stopped" instead of "Unhealthy"
                                result.IsHealthy = false;
                                // "Stopped" is mapped to HealthStatus.Unknown further down. The
                                // condition here is the exact negation of isValidForRestart, so a
                                // Stopped result can never trigger a restart.
                                result.HealthStatus = "Stopped";
                                result.ErrorMessage = "Service is not running";
                                _logger.LogDebug("Non-hosted workload {WorkloadId} service is not running (connection refused at {Endpoint})",
                                    workload.Id, healthCheck.HttpEndpoint);
                            }
                            else
                            {
                                // For hosted mode or workloads we're trying to manage,
                                // connection refused means the service should be running but isn't
                                result.IsHealthy = false;
                                result.HealthStatus = "Unhealthy";
                                result.ErrorMessage = $"Service not available: {socketEx.Message}";
                                // The log level comes from the workload id and the error message:
                                // Warning the first time a message is seen, Debug while it repeats.
                                _logger.Log(GetHealthCheckFailureLogLevel(workload.Id, result.ErrorMessage),
                                    "Health check connection failed for workload {WorkloadId} at {Endpoint}: {Message}",
                                    workload.Id, healthCheck.HttpEndpoint, socketEx.Message);
                            }
                        }
                        catch (HttpRequestException ex)
                        {
                            // Other HTTP errors - service might be starting up or partially available
                            if (workload.UpdateMode != WorkloadUpdateMode.Hosted && string.IsNullOrEmpty(workload.ServiceName))
                            {
                                // Same split as the connection-refused case. Unmanaged non-hosted
                                // workloads report Stopped; the others report Unhealthy, with a
                                // log level that quietens repeats of the same message.
                                result.IsHealthy = false;
                                result.HealthStatus = "Stopped";
                                result.ErrorMessage = "Service is not running";
                                _logger.LogDebug("Monitor mode workload {WorkloadId} service is not running (HTTP error at {Endpoint}: {Message})",
                                    workload.Id, healthCheck.HttpEndpoint, ex.Message);
                            }
                            else
                            {
                                result.IsHealthy = false;
                                result.HealthStatus = "Unhealthy";
                                result.ErrorMessage = $"HTTP error: {ex.Message}";
                                _logger.Log(GetHealthCheckFailureLogLevel(workload.Id, result.ErrorMessage),
                                    "Health check HTTP error for workload {WorkloadId} at {Endpoint}: {Message}",
                                    workload.Id, healthCheck.HttpEndpoint, ex.Message);
                            }
                        }
                        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
                        {
                            // A shutdown's cancellation is no timeout: it goes on to end the check.
                            result.IsHealthy = false;
                            // A timeout counts as a failure toward the consecutive-failure
                            // threshold like any other unhealthy result, unless it is promoted to
                            // a critical failure below.
                            result.ErrorMessage = "Health check request timed out";
                            
                            if (healthCheck.TreatTimeoutAsCriticalFailure)
                            {
                                // "CriticalFailure" bypasses the consecutive-failure threshold in
                                // the restart section and labels the restart
                                // "health_check_timeout_critical". It still maps to Unhealthy for
                                // transition reporting.
                                result.HealthStatus = "CriticalFailure";
                                _logger.LogError("Health check timeout for {WorkloadId} treated as critical failure", workload.Id);
                            }
                            else
                            {
                                result.HealthStatus = "Unhealthy";
                            }
                        }
                        break;
                    }

                    case HealthCheckType.Process:
                    {
                        var state = _workloadRegistry.GetWorkloadState(workload.Id);
                        // A tracked process id takes precedence. Only without one is the
                        // configured ProcessName looked up, and any running process with that name
                        // counts as healthy. Every Process object returned by the lookup is
                        // disposed, and no name and no id means unhealthy.
                        if (state.ProcessId.HasValue)
                        {
                            result.IsHealthy = _processManager.IsProcessRunning(state.ProcessId.Value);
                        }
                        else if (!string.IsNullOrEmpty(healthCheck.ProcessName))
                        {
                            var processes = Process.GetProcessesByName(healthCheck.ProcessName);
                            result.IsHealthy = processes.Length > 0;
                            foreach (var p in processes) p.Dispose();
                        }
                        else
                        {
                            result.IsHealthy = false;
                        }
                        result.HealthStatus = result.IsHealthy ? "Healthy" : "Unhealthy";
                        break;
                    }

                    case HealthCheckType.Tcp:
                        // A Tcp check makes no connection at all. It always reports Healthy.
                        result.IsHealthy = true;
                        result.HealthStatus = "Healthy";
                        break;

                    case HealthCheckType.None:
                        // For Monitor mode workloads with non-hosted backends, check if service exists
                        if (workload.UpdateMode != WorkloadUpdateMode.Hosted)
                        {
                            // Monitor mode: try to determine if service is actually running
                            // Check Windows service if available
                            if (!string.IsNullOrEmpty(workload.ServiceName))
                            {
                                try
                                {
                                    // Any exception from the service lookup reports Unknown rather
                                    // than Unhealthy. Examples are a service that does not exist,
                                    // or a platform without Windows service support.
                                    using var service = new System.ServiceProcess.ServiceController(workload.ServiceName);
                                    result.IsHealthy = service.Status == System.ServiceProcess.ServiceControllerStatus.Running;
                                    result.HealthStatus = result.IsHealthy ? "Healthy" : "Unhealthy";
                                }
                                catch (Exception ex)
                                {
                                    _logger.LogDebug("Could not check Windows service status for {WorkloadId}: {Message}", workload.Id, ex.Message);
                                    result.IsHealthy = false;
                                    result.HealthStatus = "Unknown";
                                }
                            }
                            else
                            {
                                // No service name, can't determine status - report as unknown
                                result.IsHealthy = false;
                                result.HealthStatus = "Unknown";
                            }
                        }
                        else
                        {
                            // Normal mode with no health check configured - healthy if the process is running
                            var state = _workloadRegistry.GetWorkloadState(workload.Id);
                            // A hosted workload with no check configured is healthy only if it has
                            // a tracked process id and that process is running.
                            result.IsHealthy = state.ProcessId.HasValue && _processManager.IsProcessRunning(state.ProcessId.Value);
                            result.HealthStatus = result.IsHealthy ? "Healthy" : "Unhealthy";
                        }
                        break;

                    default:
                        _logger.LogWarning("Unknown health check type {HealthCheckType} for workload {WorkloadId}",
                            healthCheck.Type, workload.Id);
                        // An unrecognised type counts as unhealthy. With enough consecutive
                        // failures it can still lead to a restart.
                        result.IsHealthy = false;
                        result.HealthStatus = "Unknown";
                        break;
                }

                // The time is taken after the branch finishes, so an HTTP timeout shows up as
                // roughly the timeout length.
                result.ResponseTimeMs = stopwatch.ElapsedMilliseconds;
                result.CheckTime = DateTime.UtcNow;

                // The returned activity may be null. It is tagged with grace-period context and
                // disposed straight away, which ends it.
                var healthCheckActivity = _telemetryService.TrackHealthCheckResult(
                    workload.Id,
                    healthCheck.Type.ToString(),
                    result.IsHealthy,
                    result.ResponseTimeMs,
                    result.HealthStatus,
                    result.ErrorMessage);
                
                // Add grace period context to telemetry
                if (isInGracePeriod && gracePeriodElapsed.HasValue)
                {
                    healthCheckActivity?.SetTag("health.in_grace_period", true);
                    healthCheckActivity?.SetTag("health.grace_period_elapsed", gracePeriodElapsed.Value.TotalSeconds);
                    healthCheckActivity?.SetTag("health.grace_period_total", healthCheck.StartupGracePeriodSeconds);
                }
                healthCheckActivity?.Dispose();

                // Status and the last health error are captured before the new result is stored. A
                // status-change broadcast then happens only if storing the result changed the
                // registry's Status.
                var previousState = _workloadRegistry.GetWorkloadState(workload.Id);
                var previousStatus = previousState.Status;
                var previousHealthError = previousState.LastHealthCheck?.ErrorMessage;

                // The caller's token is passed here. A cancellation at this point throws
                // OperationCanceledException, which the quiet catch below absorbs.
                await _workloadRegistry.UpdateWorkloadStateAsync(workload.Id, s => { s.LastHealthCheck = result; }, cancellationToken);

                var updatedState = _workloadRegistry.GetWorkloadState(workload.Id);
                if (previousStatus != updatedState.Status)
                {
                    await _eventBroadcaster.BroadcastWorkloadStatusChanged(
                        workload.Id,
                        updatedState.Status);
                }

                // Mapping: "stopped" in any case becomes Unknown even though IsHealthy is false. A
                // healthy "degraded" becomes Degraded, any other healthy result becomes Healthy,
                // and every remaining unhealthy result becomes Unhealthy, including "Unknown" and
                // "CriticalFailure". Example: a 200 response with status "Degraded" maps to
                // Degraded.
                var currentHealthStatus = HealthStatus.Unknown;
                if (result.HealthStatus?.ToLowerInvariant() == "stopped")
                {
                    currentHealthStatus = HealthStatus.Unknown;
                }
                else if (result.IsHealthy)
                {
                    currentHealthStatus = result.HealthStatus?.ToLowerInvariant() == "degraded"
                        ? HealthStatus.Degraded
                        : HealthStatus.Healthy;
                }
                else
                {
                    currentHealthStatus = HealthStatus.Unhealthy;
                }

                // With no stored value the baseline is NotMonitored. The first check after
                // startup, or after the entry was cleared, therefore always counts as a
                // transition, provided the workload is not stopped.
                var lastReportedHealthStatus = _lastReportedHealthStatus.TryGetValue(workload.Id, out var previousReported)
                    ? previousReported
                    : HealthStatus.NotMonitored;

                // Workloads that are stopped, or were stopped until this check, carry no meaningful
                // health, so clear the reported health and suppress the change transition --
                // otherwise a stale "Unhealthy" (e.g. from a failure while the process was
                // restarting) would linger and trip the unhealthy->healthy dependents trigger.
                bool isNotRunning = updatedState.Status == WorkloadStatus.Stopped || previousStatus == WorkloadStatus.Stopped;
                if (isNotRunning)
                {
                    // Clearing the entry makes the next running check compare against
                    // NotMonitored. An Unhealthy reading from before a stop can therefore never
                    // pair with a later Healthy one to start dependents.
                    _lastReportedHealthStatus.TryRemove(workload.Id, out _);
                }
                else if (lastReportedHealthStatus != currentHealthStatus)
                {
                    // The new value is recorded before the broadcasts, so the next check compares
                    // against it even if a broadcast below throws.
                    _lastReportedHealthStatus[workload.Id] = currentHealthStatus;

                    // Transition-only log: Healthy at INFO, any other health escalates to WARNING.
                    _logger.Log(currentHealthStatus == HealthStatus.Healthy ? LogLevel.Information : LogLevel.Warning,
                        "Health status for {WorkloadId} changed {PreviousHealth} -> {CurrentHealth} " +
                        "({CheckType} check in {ResponseTimeMs} ms, reported \"{ReportedStatus}\"{Detail})",
                        workload.Id, lastReportedHealthStatus, currentHealthStatus,
                        healthCheck.Type, result.ResponseTimeMs, result.HealthStatus,
                        string.IsNullOrEmpty(result.ErrorMessage) ? "" : $": {result.ErrorMessage}");

                    await _eventBroadcaster.BroadcastHealthCheckStatusChanged(workload.Id, currentHealthStatus);
                    
                    var healthStatusActivity = _telemetryService.TrackHealthStatusChange(
                        workload.Id, 
                        lastReportedHealthStatus, 
                        currentHealthStatus);
                    healthStatusActivity?.Dispose();
                    
                    // Dependents start only on a direct Unhealthy-to-Healthy step. A path such as
                    // Unhealthy, then Degraded, then Healthy does not start them, and neither does
                    // a step from NotMonitored.
                    if (lastReportedHealthStatus == HealthStatus.Unhealthy &&
                        currentHealthStatus == HealthStatus.Healthy)
                    {
                        await StartDependentsIfNeededAsync(workload.Id, cancellationToken);
                    }
                }

                // Any change in the error text triggers a full state broadcast, including null to
                // text or text to null. The broadcast uses state re-read after the result was
                // stored.
                var currentHealthError = result.ErrorMessage;
                if (previousHealthError != currentHealthError)
                {
                    var stateForHealthBroadcast = _workloadRegistry.GetWorkloadState(workload.Id);
                    await _eventBroadcaster.BroadcastWorkloadStateUpdate(stateForHealthBroadcast);
                }

                // Don't trigger restarts during startup grace period
                if (!isInGracePeriod)
                {
                    // The state is re-read so the consecutive-failure count reflects the registry
                    // after the new LastHealthCheck was stored.
                    var stateForRestartCheck = _workloadRegistry.GetWorkloadState(workload.Id);
                    
                    bool isCriticalFailure = result.HealthStatus == "CriticalFailure";
                    // Restarts apply only to hosted workloads or those with a service name, the
                    // same workloads the HTTP branch reports as Unhealthy rather than Stopped.
                    bool isValidForRestart = workload.UpdateMode == WorkloadUpdateMode.Hosted || !string.IsNullOrEmpty(workload.ServiceName);
                    
                    // All conditions must hold. Example: with HealthCheckFailureThreshold = 3, the
                    // third consecutive failure restarts the workload, while a CriticalFailure
                    // restarts it on the first timeout. Auto-restart and restart-on-health-failure
                    // must both be enabled.
                    if (!result.IsHealthy && 
                        isValidForRestart &&
                        workload.EnableAutoRestart &&
                        workload.RestartOnHealthCheckFailure &&
                        (isCriticalFailure || stateForRestartCheck.ConsecutiveHealthCheckFailures >= workload.HealthCheckFailureThreshold))
                    {
                        // Don't restart if the health check explicitly indicates it's non-recoverable
                        if (result.IsRecoverable == false)
                        {
                            _logger.LogWarning("Workload {WorkloadId} has {FailureCount} consecutive health check failures but is NOT recoverable by restart. Reason: {FailureReason}, Dependency: {Dependency}",
                                workload.Id, stateForRestartCheck.ConsecutiveHealthCheckFailures, 
                                result.FailureReason ?? "unknown", result.FailedDependency ?? "none");
                            // Reset counter and don't restart
                            await _workloadRegistry.UpdateWorkloadStateAsync(workload.Id, s => s.ConsecutiveHealthCheckFailures = 0, cancellationToken);
                            return;
                        }
                        
                        // The health check can report "unhealthy" without the service being
                        // unrecoverable -- e.g. the monitor's parent process disappeared with
                        // leftovers still running (DataHub during a DataHost update) -- so the
                        // restart hold the update/start path uses also applies here. Restarting
                        // anyway would just interleave two concurrent start flows ("already
                        // running" cleanup, concurrent apply) while the real start proceeds.
                        var restartHold = GetHealthRestartHold(workload.Id);
                        if (restartHold != null)
                        {
                            // Logged lives on the hold object, so the warning is written once per
                            // hold, not on every held check.
                            if (!restartHold.Logged)
                            {
                                restartHold.Logged = true;
                                _logger.LogWarning("Workload {WorkloadId} has {FailureCount} consecutive health check failures; not restarting it while health check restarts are held ({Reason})",
                                    workload.Id, stateForRestartCheck.ConsecutiveHealthCheckFailures, restartHold.Reason);
                            }
                            // Reset the counter like the unrecoverable path above, so the held
                            // period can't accumulate failures that force a restart on release.
                            await _workloadRegistry.UpdateWorkloadStateAsync(workload.Id, s => s.ConsecutiveHealthCheckFailures = 0, cancellationToken);
                            return;
                        }

                        var restartTrigger = isCriticalFailure ? "health_check_timeout_critical" : "health_check_failed";
                        _logger.LogWarning("Workload {WorkloadId} has {FailureCount} consecutive health check failures{Critical}, triggering restart",
                            workload.Id, stateForRestartCheck.ConsecutiveHealthCheckFailures, isCriticalFailure ? " (CRITICAL FAILURE)" : "");

                        // The counter is reset before the restart starts. Failures seen while the
                        // workload comes back up are then counted from zero.
                        await _workloadRegistry.UpdateWorkloadStateAsync(workload.Id, s => s.ConsecutiveHealthCheckFailures = 0, cancellationToken);
                        await HandleWorkloadRestartAsync(workload, cancellationToken, restartTrigger);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Expected during shutdown - don't log
            }
            catch (Exception ex)
            {
                // A disposed service during shutdown ends the check quietly, without storing a
                // result.
                if (ex is ObjectDisposedException)
                {
                    _logger.LogDebug("Health check cancelled for {WorkloadId} - service disposed during shutdown", workload.Id);
                    return;
                }

                _logger.LogError(ex, "Health check failed for workload {WorkloadId}", workload.Id);

                // Uses the definition's own HealthCheck, which may be null, giving "Unknown" as
                // the type in telemetry.
                var failedActivity = _telemetryService.TrackHealthCheckFailed(
                    workload.Id,
                    workload.HealthCheck?.Type.ToString() ?? "Unknown",
                    ex.Message);
                failedActivity?.Dispose();

                // HealthStatus is left as whatever the branch set before the exception, so only
                // IsHealthy and the message are forced here.
                result.IsHealthy = false;
                result.ErrorMessage = ex.Message;
                result.ResponseTimeMs = stopwatch.ElapsedMilliseconds;
                result.CheckTime = DateTime.UtcNow;

                // CancellationToken.None lets the failed result be stored even if the caller's
                // token was cancelled meanwhile.
                await _workloadRegistry.UpdateWorkloadStateAsync(workload.Id, s => { s.LastHealthCheck = result; }, CancellationToken.None);
            }
        }
        finally
        {
            // Release runs on every path that acquired the lock, including the early returns
            // inside the try.
            healthCheckSemaphore.Release();
        }
    }
}
