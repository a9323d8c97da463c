/*
 * Updates one workload to the newest package version. A per-workload guard rejects concurrent
 * runs, then the registry entry decides the route: Eclipse Classic, Monitor, direct-download
 * Managed and MSI-style Managed workloads are handed to other update methods. Hosted workloads
 * take the full path here: check, download, compatibility check and dependency updates from the
 * package manifest, stop, install, activate, save state, start and health check. Failures become
 * exceptions that reach one catch, where the `activated` and `newVersionStarted` flags choose
 * between restarting the unchanged version, rolling back, or leaving the new binaries in place.
 * Dependents stopped during the update are restarted in the finally block.
 */
using DRADEREX.Eclipse.Models;
using DRADEREX.Eclipse.Models.Telemetry;

namespace DRADEREX.Eclipse.Updates;

/// <summary>
/// Service for managing workload updates from NuGet feeds
/// </summary>
public partial class WorkloadUpdateService : IWorkloadUpdateService
{
    /// <summary>
    /// Returns a result object rather than throwing. Validation failures return early with Success
    /// false, and any exception inside the try is caught and written into the result, so callers
    /// read `Success` and `ErrorMessage` instead of catching.
    /// </summary>
    public async Task<WorkloadUpdateResult> UpdateWorkloadAsync(string workloadId, IProgress<WorkloadUpdateProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // WorkloadId is set first so that every early return, including the concurrency rejection,
        // still identifies the workload.
        var result = new WorkloadUpdateResult { WorkloadId = workloadId };
        ActivityLog? activity = null;
        System.Diagnostics.Activity? telemetryActivity = null;
        // Together with `activated`, this flag selects the catch branch. Failing before activation
        // restarts the old version. Failing after activation but before the start may roll back.
        // Failing once the start has begun skips the rollback.
        var newVersionStarted = false;
        // Set once the new version is activated; a failure before that leaves the running version
        // in place, so there is nothing to roll back.
        var activated = false;
        // Starts empty so the finally block restarts nothing when the failure comes before the
        // stop step.
        IReadOnlyList<string> dependentsToRestart = Array.Empty<string>();

        // Only one update may run for a workload at a time. Fail fast instead of racing
        // a concurrent update; the guard is released when this method exits.
        using var updateRun = TryBeginUpdate(workloadId, cancellationToken);
        // Null means another run holds the guard for this workload. The return comes before the
        // try, so no catch or finally logic runs and nothing has been stopped.
        if (updateRun == null)
        {
            result.Success = false;
            result.ErrorMessage = $"An update for '{workloadId}' is already in progress";
            _logger.LogWarning("Rejected update request for {WorkloadId}: one is already running", workloadId);
            return result;
        }
        // Every later call in this method receives the guard's token instead of the original
        // parameter.
        cancellationToken = updateRun.Token;

        try
        {
            // An unknown id yields a failure result without throwing, so no telemetry or activity
            // log entry is started.
            var workload = _workloadRegistry.GetWorkload(workloadId);
            if (workload == null)
            {
                result.Success = false;
                result.ErrorMessage = $"Workload '{workloadId}' not found";
                return result;
            }

            // Eclipse Classic: updated through the Classic update helper
            if (workload.Type == WorkloadType.EclipseClassic)
            {
                // Classic workloads are handed off completely, and that method's result is
                // returned as is. None of the hosted steps below run for them.
                return await UpdateEclipseClassicWorkloadAsync(workload, progress, cancellationToken);
            }

            // Monitor mode: externally updated, never update via supervisor
            if (workload.UpdateMode == WorkloadUpdateMode.Monitor)
            {
                result.Success = false;
                result.ErrorMessage = "This workload is externally updated (Monitor mode) and cannot be updated by the supervisor";
                _logger.LogInformation("Workload {WorkloadId} is in Monitor mode (externally updated), skipping update", workloadId);
                return result;
            }

            // Managed mode: direct-download + fixed path
            if (workload.UpdateMode == WorkloadUpdateMode.Managed && !string.IsNullOrEmpty(workload.FixedInstallPath))
            {
                if (string.IsNullOrEmpty(workload.ServiceName))
                {
                    result.Success = false;
                    result.ErrorMessage = "Direct-download workload has no ServiceName configured";
                    return result;
                }
                return await UpdateDirectDownloadWorkloadAsync(workload, progress, cancellationToken);
            }

            // Managed mode: full service workload manager, but existing MSI install dirs (no FixedInstallPath)
            if (workload.UpdateMode == WorkloadUpdateMode.Managed)
            {
                if (string.IsNullOrEmpty(workload.ServiceName))
                {
                    result.Success = false;
                    result.ErrorMessage = "Managed mode workload has no ServiceName configured";
                    return result;
                }
                return await UpdateManagedWorkloadAsync(workload, progress, cancellationToken);
            }

            // Hosted mode: a process the Supervisor runs and updates
            _logger.LogInformation("Starting update for workload {WorkloadId}", workloadId);
            // Only Hosted workloads, meaning those not matched by the checks above, reach this
            // point.
            await LogUpdateStepAsync(workloadId, $"Starting update for {workloadId}");

            // In this method the channel is only passed to telemetry.
            var preferredChannel = Configuration.DefaultChannel;

            // Step 1: Check for updates
            await ReportProgressAsync(workloadId, UpdateStatus.Checking, progress);
            var updateInfo = await CheckForUpdateAsync(workloadId, cancellationToken);

            // A null result, no available update, or a missing package all stop here. StatusDetail
            // becomes the error message when present, otherwise "No update available".
            if (updateInfo == null || !updateInfo.UpdateAvailable || updateInfo.PackageInfo == null)
            {
                result.Success = false;
                result.ErrorMessage = updateInfo?.StatusDetail ?? "No update available";
                return result;
            }

            // The versions are recorded before anything changes, so failure results and log
            // messages can still report the attempted transition.
            result.PreviousVersion = updateInfo.CurrentVersion;
            result.NewVersion = updateInfo.AvailableVersion;

            await LogUpdateStepAsync(workloadId, $"Update available: {updateInfo.CurrentVersion} → {updateInfo.AvailableVersion}");

            // Start activity and telemetry tracking
            activity = ActivityLogService?.StartActivity(
                ActivityType.Update,
                workloadId,
                workload.Name,
                updateInfo.CurrentVersion,
                updateInfo.AvailableVersion);

            // Versions that are null are sent as "unknown". The returned activity may be null, and
            // every later telemetry call passes it through unchanged.
            telemetryActivity = _telemetryService.TrackUpdateStart(
                workloadId,
                updateInfo.CurrentVersion ?? "unknown",
                updateInfo.AvailableVersion ?? "unknown",
                preferredChannel);

            // Step 2: Download package
            ActivityLogService?.Log(activity?.ActivityId, ActivityLogSeverity.Info, "Downloading package...", "Downloading");
            await LogUpdateStepAsync(workloadId, "Downloading package...");
            await ReportProgressAsync(workloadId, UpdateStatus.Downloading, progress);
            // The progress percentages reported along this path are 0, 25, 50, 75, 90 and 100, one
            // for each step.
            _telemetryService.TrackUpdateProgress(telemetryActivity, workloadId, "downloading", 0);

            // All downloads share the .downloads folder under WorkloadsDirectory, and
            // CreateDirectory does nothing if the folder already exists.
            var downloadDir = Path.Combine(Configuration.WorkloadsDirectory, ".downloads");
            Directory.CreateDirectory(downloadDir);

            var packagePath = await _nuGetClient.DownloadPackageAsync(
                updateInfo.PackageInfo,
                downloadDir,
                CreateDownloadProgress(workloadId),
                cancellationToken);

            ActivityLogService?.Log(activity?.ActivityId, ActivityLogSeverity.Info, "Package downloaded", "Downloading");
            await LogUpdateStepAsync(workloadId, "Package downloaded");

            // Step 2.5: Read dependency manifest and update direct-download dependencies first
            var manifest = await _nuGetClient.ExtractDependencyManifestAsync(packagePath);

            // Without a manifest, both the compatibility check and the dependency updates are
            // skipped, and the update proceeds straight to stopping the workload.
            if (manifest != null)
            {
                _logger.LogInformation("Found dependency manifest for {WorkloadId} with {Count} dependencies",
                    workloadId, manifest.Dependencies.Count);

                // Check compatibility before applying update
                var compatibilityResult = await _compatibilityService.CheckUpdateCompatibilityAsync(
                    workloadId,
                    updateInfo.AvailableVersion,
                    manifest);

                if (!compatibilityResult.IsCompatible)
                {
                    // Only Error-severity issues go into the message. Warnings and other
                    // severities do not appear, even when the check reports the update as
                    // incompatible.
                    var errors = string.Join("; ", compatibilityResult.Issues
                        .Where(i => i.Severity == CompatibilitySeverity.Error)
                        .Select(i => i.Message));
                    result.Success = false;
                    result.ErrorMessage = $"Update would break compatibility: {errors}";
                    _logger.LogError("Update compatibility check failed for {WorkloadId}: {Errors}", workloadId, errors);
                    // The workload has not been stopped yet, so returning here leaves the running
                    // version untouched. An exception from this delete falls into the catch with
                    // `activated` false.
                    File.Delete(packagePath);
                    return result;
                }

                // Update direct-download dependencies in priority order
                var dependencies = manifest.Dependencies
                    .Where(d => !string.IsNullOrEmpty(d.Value.DownloadUrl))
                    .OrderBy(d => d.Value.UpdatePriority);

                // Only dependencies with a DownloadUrl are updated, in ascending UpdatePriority.
                // For example, priorities 2 and 1 run the priority-1 dependency first. Ties keep
                // manifest order because OrderBy is stable.
                foreach (var (depId, depReq) in dependencies)
                {
                    await LogUpdateStepAsync(workloadId, $"Updating dependency {depId}...");
                    _logger.LogInformation("Updating direct-download dependency {Dep} before {Workload}",
                        depId, workloadId);

                    var depResult = await UpdateDirectDownloadDependencyAsync(depId, depReq, progress, cancellationToken);
                    // The first failing dependency aborts the update. Dependencies updated earlier
                    // in the loop are not reverted here.
                    if (!depResult)
                    {
                        result.Success = false;
                        result.ErrorMessage = $"Failed to update dependency {depId}";
                        _logger.LogError("Failed to update dependency {Dep}, aborting update of {Workload}", depId, workloadId);
                        // The workload itself is still running at this point, so only the
                        // downloaded package needs removing.
                        try { File.Delete(packagePath); } catch { }
                        return result;
                    }
                }
            }

            // Step 3: Stop the service
            ActivityLogService?.Log(activity?.ActivityId, ActivityLogSeverity.Info, $"Stopping {workloadId}...", "Stopping");
            await LogUpdateStepAsync(workloadId, $"Stopping {workloadId}...");
            await ReportProgressAsync(workloadId, UpdateStatus.Stopping, progress);
            _telemetryService.TrackUpdateProgress(telemetryActivity, workloadId, "stopping", 25);
            // The dependents returned here are kept in the outer variable so the finally block
            // restarts them whether or not the later steps succeed.
            dependentsToRestart = await SupervisorService.StopWorkloadForUpdateAsync(workloadId, cancellationToken);
            // Installing only begins once the process is confirmed stopped, not merely once the
            // stop has been requested.
            await WaitForProcessToStopAsync(workloadId, cancellationToken);
            await LogUpdateStepAsync(workloadId, $"{workloadId} stopped");

            // Step 4: Install new version
            ActivityLogService?.Log(activity?.ActivityId, ActivityLogSeverity.Info, $"Installing version {updateInfo.AvailableVersion}...", "Installing");
            await LogUpdateStepAsync(workloadId, $"Installing version {updateInfo.AvailableVersion}...");
            await ReportProgressAsync(workloadId, UpdateStatus.Installing, progress);
            _telemetryService.TrackUpdateProgress(telemetryActivity, workloadId, "installing", 50);

            var installResult = await _installationManager.InstallVersionAsync(
                workloadId,
                updateInfo.AvailableVersion,
                packagePath,
                cancellationToken);

            // Install and activation failures are turned into exceptions so they reach the catch,
            // where `activated` is still false and the unchanged version is restarted.
            if (!installResult.Success)
            {
                throw new InvalidOperationException($"Installation failed: {installResult.ErrorMessage}");
            }

            // Step 5: Activate new version
            var activationResult = await _installationManager.ActivateNextVersionAsync(workloadId);
            if (!activationResult.Success)
            {
                throw new InvalidOperationException($"Version activation failed: {activationResult.ErrorMessage}");
            }
            // Set only after activation reports success. From here on, a failure reaches the
            // rollback or skip branches instead of the plain restart.
            activated = true;

            await LogUpdateStepAsync(workloadId, "Installation complete");

            // Save state
            var newState = await _stateRepository.LoadWorkloadStateAsync(workloadId) ?? new WorkloadState { WorkloadId = workloadId };
            newState.Version = updateInfo.AvailableVersion;
            await _stateRepository.SaveWorkloadStateAsync(newState, cancellationToken);

            // Cache manifest for compatibility checking
            if (manifest != null)
            {
                // The manifest is cached only after activation, so later compatibility checks see
                // the dependencies of the version actually installed.
                _compatibilityService.SetWorkloadManifest(workloadId, manifest);
            }

            // Disabled workload: install only, never start, no health check
            if (!workload.Enabled)
            {
                // A disabled workload ends here as a success without being started or
                // health-checked. The finally block still restarts the dependents that were
                // stopped.
                await ReportProgressAsync(workloadId, UpdateStatus.Completed, progress);
                _telemetryService.TrackUpdateProgress(telemetryActivity, workloadId, "completed", 100);
                _telemetryService.TrackUpdateComplete(telemetryActivity, workloadId, true);

                result.Success = true;
                result.CompletedAt = DateTime.UtcNow;
                ActivityLogService?.CompleteActivity(activity?.ActivityId, success: true);
                _logger.LogInformation("Installed {WorkloadId} {NewVersion} (workload is disabled, not started)",
                    workloadId, result.NewVersion);
                await LogUpdateStepAsync(workloadId, $"Installed {result.NewVersion} — {workloadId} is disabled, not started");

                try { File.Delete(packagePath); } catch { }
                telemetryActivity?.Dispose();
                telemetryActivity = null;
                return result;
            }

            // Step 6: Start the service with new version.
            // Past this point the new binaries are live; any later failure restarts the OLD
            // version, so auto-rollback is unsafe in those states.
            newVersionStarted = true;
            await LogUpdateStepAsync(workloadId, $"Starting {workloadId}...");
            await ReportProgressAsync(workloadId, UpdateStatus.Starting, progress);
            _telemetryService.TrackUpdateProgress(telemetryActivity, workloadId, "starting", 75);

            await SupervisorService.StartWorkloadAsync(workloadId);

            // Step 7: Health check
            await LogUpdateStepAsync(workloadId, "Verifying health...");
            await ReportProgressAsync(workloadId, UpdateStatus.Verifying, progress);
            _telemetryService.TrackUpdateProgress(telemetryActivity, workloadId, "verifying", 90);

            // The retry helper calls the health probe with its own timeout and token. The result
            // is true only if a check passes.
            var healthCheckPassed = await WaitForStartWithRetriesAsync(
                workloadId,
                async (timeout, ct) => await WaitForProcessHealthyAsync(workloadId, timeout, ct),
                cancellationToken);

            // This registry state is used only to build the failure message below.
            var updatedState = _workloadRegistry.GetWorkloadState(workloadId);
            if (healthCheckPassed)
            {
                await ReportProgressAsync(workloadId, UpdateStatus.Completed, progress);
                _telemetryService.TrackUpdateProgress(telemetryActivity, workloadId, "completed", 100);
                _telemetryService.TrackUpdateComplete(telemetryActivity, workloadId, true);

                result.Success = true;
                result.CompletedAt = DateTime.UtcNow;
                ActivityLogService?.CompleteActivity(activity?.ActivityId, success: true);
                _logger.LogInformation("Successfully updated {WorkloadId} from {OldVersion} to {NewVersion}",
                    workloadId, result.PreviousVersion ?? "unknown", result.NewVersion);
                await LogUpdateStepAsync(workloadId, $"Update complete — {workloadId} is now running {result.NewVersion}");
            }
            else
            {
                var error = updatedState?.LastError ?? "unknown";
                // Here `activated` is true and `newVersionStarted` is true, so the catch goes to
                // the CanAutoRollback decision.
                throw new InvalidOperationException($"Workload failed to start after update (status: {updatedState?.Status}, error: {error})");
            }

            // The package is deleted only on the success paths. The catch leaves it in the
            // downloads folder.
            try { File.Delete(packagePath); } catch { }
            telemetryActivity?.Dispose();
            telemetryActivity = null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating workload {WorkloadId}", workloadId);
            // The activity and telemetry objects are null if the failure came before they were
            // started, for example during the update check.
            ActivityLogService?.CompleteActivity(activity?.ActivityId, success: false, errorMessage: ex.Message);
            _telemetryService.TrackUpdateComplete(telemetryActivity, workloadId, false, ex.Message);
            _telemetryService.RecordException(telemetryActivity, ex);
            result.Success = false;
            result.ErrorMessage = ex.Message;
            result.CompletedAt = DateTime.UtcNow;

            // A failure after the new version started means the new binaries are already running.
            // Rollback would stop the new (possibly healthy) process and restart the old
            // version, so the update must never be treated as a failed install.
            if (!activated)
            {
                // The installed version is unchanged; the workload is started again if the update
                // stopped it.
                await LogUpdateStepAsync(workloadId, $"Error: {ex.Message}");
                // If the workload is no longer registered, this check treats it as disabled and
                // does not restart it. The rollback branch below treats a missing workload as
                // enabled instead.
                if (_workloadRegistry.GetWorkload(workloadId)?.Enabled ?? false)
                {
                    // Used here because no rollback is needed: the previously installed version is
                    // still the active one.
                    await TryStartAfterSkippedRollbackAsync(workloadId);
                }
            }
            else if (CanAutoRollback(newVersionStarted))
            {
                await LogUpdateStepAsync(workloadId, $"Error: {ex.Message}. Rolling back...");
                await ReportProgressAsync(workloadId, UpdateStatus.RollingBack, progress);
                _telemetryService.TrackUpdateProgress(telemetryActivity, workloadId, "rolling_back", 0);

                // Attempt rollback to previous version
                try
                {
                    var rollbackResult = await _installationManager.RollbackAsync(workloadId);
                    if (rollbackResult.Success)
                    {
                        _logger.LogInformation("Successfully rolled back {WorkloadId} to version {Version}",
                            workloadId, rollbackResult.RolledBackToVersion);
                        await LogUpdateStepAsync(workloadId, $"Rolled back to {rollbackResult.RolledBackToVersion}");

                        // Update state to reflect rollback
                        var rollbackState = await _stateRepository.LoadWorkloadStateAsync(workloadId) ?? new WorkloadState { WorkloadId = workloadId };
                        rollbackState.Version = rollbackResult.RolledBackToVersion;
                        // CancellationToken.None is used so the rolled-back version is still
                        // recorded when the update token has been cancelled.
                        await _stateRepository.SaveWorkloadStateAsync(rollbackState, CancellationToken.None);

                        // Never start a disabled workload (e.g. found ⇒ ran ⇒ failed ⇒ rolled back path)
                        if (_workloadRegistry.GetWorkload(workloadId)?.Enabled ?? true)
                        {
                            // Restart service with old version
                            await SupervisorService.StartWorkloadAsync(workloadId);
                        }
                    }
                    else
                    {
                        // A failed rollback is only logged. The workload is not restarted, and the
                        // result still reports the original error.
                        _logger.LogError("Rollback failed for {WorkloadId}: {Error}", workloadId, rollbackResult.ErrorMessage);
                    }
                }
                catch (Exception rollbackEx)
                {
                    // A rollback exception is swallowed so the failure progress, the return value
                    // and the dependent restart in the finally block still happen.
                    _logger.LogError(rollbackEx, "Exception during rollback for {WorkloadId}", workloadId);
                }
            }
            else
            {
                await LogUpdateStepAsync(workloadId, $"Error: {ex.Message}");
                // RollbackSkipped tells the caller that the new version was left installed even
                // though the update is reported as failed.
                await LogRollbackSkippedAsync(workloadId, result.NewVersion, ex.Message);
                // Skipped purposely: a rollback after the service restart would stop the new
                // binaries and relaunch the old version, so the update could never be healthy.
                result.RollbackSkipped = true;
                // Unlike the pre-activation branch, this restart is not conditioned on the
                // workload being enabled.
                await TryStartAfterSkippedRollbackAsync(workloadId);
            }

            // Every catch path reports Failed and returns the result instead of rethrowing.
            await ReportProgressAsync(workloadId, UpdateStatus.Failed, progress);
            telemetryActivity?.Dispose();
            return result;
        }
        finally
        {
            // Restart dependents that were stopped for the update, regardless of success or failure
            await RestartStoppedDependentsAsync(dependentsToRestart);
        }

        // Reached only when the successful health-check path completes the try without returning.
        return result;
    }
}
