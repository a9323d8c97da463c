using DRADEREX.Eclipse.Models;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.ServiceProcess;

namespace DRADEREX.Eclipse.Services
{
    public partial class SupervisorService : BackgroundService, ISupervisorService
    {
        /// <summary>
        /// Brings one workload up. Monitor mode only observes, or starts an existing Windows
        /// service; Hosted and Managed modes check dependencies, launch the process or service, mark it Running,
        /// starts health monitoring and then tries version detection. A failed launch leaves the
        /// workload Failed, an unmet dependency leaves it Stopped.
        /// </summary>
        public async Task StartWorkloadAsync(WorkloadDefinition workload, CancellationToken cancellationToken)
        {
            // One semaphore per workload id, created on first use and kept, so two calls for the
            // same workload never run this body at once while different workloads proceed in
            // parallel.
            var workloadStartSemaphore = _workloadStartSemaphores.GetOrAdd(workload.Id, _ => new SemaphoreSlim(1, 1));

            // Wait for any existing start/stop operation to complete
            if (!await workloadStartSemaphore.WaitAsync(TimeSpan.FromSeconds(30), cancellationToken))
            {
                // After 30 seconds the call gives up without touching state, so a caller cannot
                // tell a skipped start from a finished one except by this log line.
                _logger.LogWarning("Timeout waiting to acquire start semaphore for workload {WorkloadId}. Another start operation may be in progress.", workload.Id);
                return;
            }

            // Everything from here runs holding the semaphore; each early return still reaches the
            // finally block that releases it.
            try
            {
                // For Monitor mode, we don't start processes unless a Windows service has to be started
                if (workload.UpdateMode == WorkloadUpdateMode.Monitor)
                {
                    // If no service name is provided, we can only monitor - no status checking possible
                    if (string.IsNullOrEmpty(workload.ServiceName))
                    {
                        _logger.LogInformation("Workload {WorkloadId} is in Monitor mode without ServiceName - monitoring only", workload.Id);

                        // Get the original status before attempting update
                        var originalStatus = _workloadRegistry.GetWorkloadState(workload.Id).Status;

                        // Set inside the update callback so the broadcast reflects the status seen
                        // by the registry at update time rather than the earlier read.
                        var monitorOnlyStateChanged = false;

                        // For monitor mode without service name, we still update the health check time
                        await _workloadRegistry.UpdateWorkloadStateAsync(workload.Id, state =>
                        {
                            // Compared before the assignment below; a workload already Running
                            // gets its StartTime refreshed but no broadcast.
                            monitorOnlyStateChanged = state.Status != WorkloadStatus.Running;
                            state.Status = WorkloadStatus.Running;
                            state.StartTime = DateTime.UtcNow;
                            state.LastError = null;
                            state.ProcessId = null;
                        }, cancellationToken);

                        // Broadcast only if status actually changed
                        if (monitorOnlyStateChanged)
                        {
                            var newState = _workloadRegistry.GetWorkloadState(workload.Id);
                            await _eventBroadcaster.BroadcastWorkloadStatusChanged(workload.Id, newState.Status);
                        }

                        // Don't start any processes - just let the monitoring service check health
                        await StartMonitoringForWorkload(workload, cancellationToken);
                        return;
                    }
                    else
                    {
                        // Monitor mode WITH service name - monitor the service and try to start it if it's not running
                        _logger.LogInformation("Workload {WorkloadId} is in {Mode} mode with ServiceName {ServiceName} - will monitor and control Windows service", workload.Id, workload.UpdateMode, workload.ServiceName);
                        // Check if Windows service is running
                        try
                        {
                            // Constructing the controller does not contact the service; reading
                            // Status does, and throws for an unknown service name, which the catch
                            // below turns into a warning.
                            using var serviceController = new ServiceController(workload.ServiceName);
                            var serviceCurrentlyRunning = serviceController.Status == ServiceControllerStatus.Running;

                            // Also check if there's actually a process running as this service
                            var hasRunningProcesses = await IsServiceProcessRunning(workload.ServiceName);

                            // Both conditions must hold; a service reported Running with no
                            // matching process falls to the final branch and is treated as not
                            // running.
                            if (serviceCurrentlyRunning && hasRunningProcesses)
                            {
                                _logger.LogInformation("Windows service {ServiceName} is already running", workload.ServiceName);
                                // Update state to running without trying to start
                                await _workloadRegistry.UpdateWorkloadStateAsync(workload.Id, state =>
                                {
                                    state.Status = WorkloadStatus.Running;
                                    state.StartTime = DateTime.UtcNow;
                                    state.LastError = null;
                                    state.ProcessId = null;
                                }, cancellationToken);
                                // Unlike the no-ServiceName path, this branch broadcasts even when
                                // the stored status was already Running.
                                await _eventBroadcaster.BroadcastWorkloadStatusChanged(workload.Id, WorkloadStatus.Running);
                            }
                            else if (!serviceCurrentlyRunning && hasRunningProcesses)
                            {
                                // Service controller says not running but processes exist - give it more time
                                _logger.LogWarning("Found running processes for {ServiceName} but Windows service status is {Status}. This may indicate the service was started manually.", workload.ServiceName, serviceController.Status);
                                
                                // Wait a bit and check again
                                await Task.Delay(2000, cancellationToken);
                                // Status is cached by ServiceController; without Refresh the
                                // re-check would read the same value as before the delay.
                                serviceController.Refresh();
                                
                                // Either outcome records Running, because the processes exist;
                                // only LastError differs so clients can see the mismatch.
                                if (serviceController.Status == ServiceControllerStatus.Running)
                                {
                                    _logger.LogInformation("Windows service {ServiceName} is now running after delay", workload.ServiceName);
                                    await _workloadRegistry.UpdateWorkloadStateAsync(workload.Id, state =>
                                    {
                                        state.Status = WorkloadStatus.Running;
                                        state.StartTime = DateTime.UtcNow;
                                        state.LastError = null;
                                        state.ProcessId = null;
                                    }, cancellationToken);
                                    await _eventBroadcaster.BroadcastWorkloadStatusChanged(workload.Id, WorkloadStatus.Running);
                                }
                                else
                                {
                                    // Still not running - this is a race condition - process exists but service doesn't show as running
                                    _logger.LogError("Process mismatch for {ServiceName}: Processes are running but service is not. This could indicate multiple instances.", workload.ServiceName);
                                    
                                    // Set to Running since processes are actually there
                                    await _workloadRegistry.UpdateWorkloadStateAsync(workload.Id, state =>
                                    {
                                        state.Status = WorkloadStatus.Running;
                                        state.StartTime = DateTime.UtcNow;
                                        // This warning text survives until a later start or
                                        // failure clears or overwrites LastError.
                                        state.LastError = "Warning: Process running but service status mismatch";
                                        state.ProcessId = null;
                                    }, cancellationToken);
                                    await _eventBroadcaster.BroadcastWorkloadStatusChanged(workload.Id, WorkloadStatus.Running);
                                }
                            }
                            else
                            {
                                // Service is not running - need to start it
                                _logger.LogInformation("Windows service {ServiceName} is not running, will attempt to start", workload.ServiceName);
                                // Continue to the startup logic below
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failed status check does not stop the method; monitoring is still
                            // set up and the start decision below is made again by
                            // IsWindowsServiceRunning.
                            _logger.LogWarning(ex, "Failed to check Windows service {ServiceName} status", workload.ServiceName);
                            // Continue with monitoring setup
                        }
                        
                        // Setup cancellation and monitoring for Monitor mode with ServiceName (either running or not)
                        var monitorCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                        // Only one monitor token source per workload is kept; the previous one is
                        // cancelled so its monitoring loop ends before the new one begins.
                        if (_workloadCancellationTokens.TryRemove(workload.Id, out var oldMonitorCts))
                        {
                            try
                            {
                                // Cancel runs before Dispose; disposing first would make Cancel
                                // throw and leave the old monitor running.
                                oldMonitorCts.Cancel();
                                oldMonitorCts.Dispose();
                            }
                            catch (ObjectDisposedException)
                            {
                                // Another path may have disposed this source already; that case is
                                // harmless here, so it is only logged.
                                _logger.LogDebug("CancellationTokenSource for workload {WorkloadId} was already disposed", workload.Id);
                            }
                        }
                        // TryRemove above emptied the slot, so this add succeeds unless another
                        // path inserted a source in between, in which case monitorCts is not
                        // stored.
                        _workloadCancellationTokens.TryAdd(workload.Id, monitorCts);
                        
                        // Start monitoring for the Monitor mode workload
                        var monitoringToken = monitorCts.Token;
                        // Fire-and-forget, so the caller does not wait for monitoring; it stops
                        // only through monitorCts.
                        _ = Task.Run(async () => await StartMonitoringForWorkload(workload, monitoringToken));
                        
                        // If service is already running, we're done
                        if (IsWindowsServiceRunning(workload.ServiceName))
                        {
                            // Reached when the service is already Running; otherwise execution
                            // falls through and launches the workload process below, since only
                            // this check decides.
                            return;
                        }
                        // If we reach here, service is not running and we need to start it - continue to startup logic
                    }
                }

                // From here the workload is launched as a process or service, both for Hosted and
                // Managed modes and for a monitored service that was not running.
                _logger.LogInformation("Starting workload {WorkloadId}", workload.Id);

                // Start telemetry tracking
                var activity = _telemetryService.TrackWorkloadStart(workload.Id, "system");

                // Starting is recorded and broadcast before dependency checks, so a dependency
                // failure shows a Starting to Stopped transition.
                await _workloadRegistry.UpdateWorkloadStateAsync(workload.Id, state =>
                {
                    state.Status = WorkloadStatus.Starting;
                    state.LastError = null;
                }, cancellationToken);
                await _eventBroadcaster.BroadcastWorkloadStatusChanged(workload.Id, WorkloadStatus.Starting);

                // Any exception in this block, including a cancelled delay or wait, ends in the
                // Failed state set by the catch below.
                try
                {
                    // Check if all dependencies are running and healthy (if not ignored)
                    if (!workload.IgnoreDependencies && workload.DependsOn.Any())
                    {
                        // Dependencies are checked in list order and the first one that fails
                        // stops the whole start; later ones are not examined.
                        foreach (var dependencyId in workload.DependsOn)
                        {
                            // A dependency must already be Running; this method never starts
                            // dependencies itself.
                            var dependencyState = _workloadRegistry.GetWorkloadState(dependencyId);
                            if (dependencyState.Status != WorkloadStatus.Running)
                            {
                                _logger.LogWarning("Cannot start workload {WorkloadId} because dependency {DependencyId} is not running (status: {Status})",
                                    workload.Id, dependencyId, dependencyState.Status);

                                await _workloadRegistry.UpdateWorkloadStateAsync(workload.Id, state =>
                                {
                                    // A missing or unhealthy dependency yields Stopped, not
                                    // Failed, and ends the telemetry activity as an error.
                                    state.Status = WorkloadStatus.Stopped;
                                    state.LastError = $"Dependency {dependencyId} is not running";
                                }, cancellationToken);
                                activity?.SetStatus(ActivityStatusCode.Error, $"Dependency {dependencyId} is not running");
                                activity?.Dispose();
                                await _eventBroadcaster.BroadcastWorkloadStatusChanged(workload.Id, WorkloadStatus.Stopped);
                                return;
                            }

                            // Check if dependency has reached the required health status
                            _logger.LogInformation("Waiting for dependency {DependencyId} to become healthy before starting {WorkloadId}", dependencyId, workload.Id);
                            // Each dependency gets its own five-minute limit, so three slow
                            // dependencies can delay the start by up to fifteen minutes.
                            var isDependencyHealthy = await WaitForDependencyHealthAsync(dependencyId, TimeSpan.FromMinutes(5), workload.MinimumDependencyHealth, cancellationToken);

                            if (!isDependencyHealthy)
                            {
                                _logger.LogWarning("Cannot start workload {WorkloadId} because dependency {DependencyId} did not reach {MinimumHealth} health status within timeout",
                                    workload.Id, dependencyId, workload.MinimumDependencyHealth);

                                await _workloadRegistry.UpdateWorkloadStateAsync(workload.Id, state =>
                                {
                                    state.Status = WorkloadStatus.Stopped;
                                    state.LastError = $"Dependency {dependencyId} did not reach {workload.MinimumDependencyHealth} health status within timeout";
                                }, cancellationToken);
                                activity?.SetStatus(ActivityStatusCode.Error, $"Dependency {dependencyId} did not reach {workload.MinimumDependencyHealth} health status within timeout");
                                activity?.Dispose();
                                await _eventBroadcaster.BroadcastWorkloadStatusChanged(workload.Id, WorkloadStatus.Stopped);
                                return;
                            }
                        }
                    }
                    else if (workload.IgnoreDependencies && workload.DependsOn.Any())
                    {
                        _logger.LogDebug("Ignoring dependencies for workload {WorkloadId}: {Dependencies}",
                            workload.Id, string.Join(", ", workload.DependsOn));
                    }

                    // Ensure working directory exists
                    if (!string.IsNullOrEmpty(workload.WorkingDirectory) &&
                        !Directory.Exists(workload.WorkingDirectory))
                    {
                        // Creates any missing parent folders too; an exception here is reported as
                        // a start failure.
                        Directory.CreateDirectory(workload.WorkingDirectory);
                    }

                    // Start the process
                    var result = await _processManager.StartProcessAsync(workload, cancellationToken);

                    if (!result.Success)
                    {
                        // Turns a reported failure into an exception so the shared catch sets
                        // Failed, records telemetry and broadcasts.
                        throw new Exception($"Failed to start process: {result.ErrorMessage}");
                    }

                    await _workloadRegistry.UpdateWorkloadStateAsync(workload.Id, state =>
                    {
                        // Only Status changes here; the other state fields, such as ProcessId, are
                        // left as StartProcessAsync set them.
                        state.Status = WorkloadStatus.Running;
                    }, cancellationToken);
                    await _eventBroadcaster.BroadcastWorkloadStatusChanged(workload.Id, WorkloadStatus.Running);

                    // Start health monitoring
                    await StartMonitoringForWorkload(workload, cancellationToken);

                    // Logged only after monitoring has started, so a monitoring start that throws
                    // is reported as a failed start, and the process it launched is ended.
                    _logger.LogInformation("Successfully started workload {WorkloadId} with PID {ProcessId}",
                        workload.Id, result.ProcessId);

                    // Trigger version detection immediately after starting
                    if (ExternalVersionDetector != null)
                    {
                        try
                        {
                            // Version detection is best effort; a failure is logged but does not
                            // affect the Running status.
                            await Task.Delay(2000, cancellationToken); // Give process time to fully start
                            var detectedVersion = await ExternalVersionDetector.DetectVersionAsync(workload, cancellationToken);
                            
                            // A null or empty result leaves the last detected version and check
                            // time untouched.
                            if (!string.IsNullOrEmpty(detectedVersion))
                            {
                                _logger.LogInformation("Detected version {Version} for workload {WorkloadId}", detectedVersion, workload.Id);
                                
                                await _workloadRegistry.UpdateWorkloadStateAsync(workload.Id, state =>
                                {
                                    state.DetectedVersion = detectedVersion;
                                    state.VersionDetectionLastChecked = DateTime.UtcNow;
                                }, cancellationToken);
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "Failed to detect version for workload {WorkloadId}", workload.Id);
                        }
                    }

                    // The activity is ended here on success and in the catch on failure.
                    activity?.SetStatus(ActivityStatusCode.Ok);
                    activity?.Dispose();
                }
                catch (Exception ex)
                {
                    // Also catches failures after the Running broadcast, such as a failed
                    // monitoring start or cancelled version delay, ending the launched process and
                    // moving the workload to Failed.
                    _logger.LogError(ex, "Failed to start workload {WorkloadId}", workload.Id);
                    _telemetryService.RecordException(activity, ex);
                    activity?.SetStatus(ActivityStatusCode.Error, ex.Message);
                    activity?.Dispose();

                    // Clean up on failure; a process launched before the failure is ended, so none
                    // runs untracked.
                    if (_workloadRegistry.GetWorkloadState(workload.Id).ProcessId is int launched && _processManager.IsProcessRunning(launched))
                    {
                        await _processManager.StopProcessAsync(workload, CancellationToken.None);
                    }
                    await _workloadRegistry.UpdateWorkloadStateAsync(workload.Id, state =>
                    {
                        state.Status = WorkloadStatus.Failed;
                        state.LastError = ex.Message;
                        state.StopTime = DateTime.UtcNow;
                        state.ProcessId = null;
                        state.StartTime = null;
                        // A fresh result replaces any earlier health data, so clients do not see
                        // stale health for a failed workload.
                        state.LastHealthCheck = new HealthCheckResult(); // Reset health check
                    }, CancellationToken.None); // Use CancellationToken.None since we're handling failure
                    // Runs even when the original token was cancelled, so clients always learn
                    // about the failure.
                    await _eventBroadcaster.BroadcastWorkloadStatusChanged(workload.Id, WorkloadStatus.Failed);
                }
            }
            finally
            {
                // Always release the semaphore so future start/stop operations can proceed
                workloadStartSemaphore.Release();
            }
        }
    }
}
