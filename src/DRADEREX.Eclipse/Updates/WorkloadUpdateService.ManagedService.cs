/*
 * Updates one workload that runs as a managed service: it checks for a newer package, downloads
 * and installs it, stops the service, activates the new version, points the service at the new
 * binary, runs post-install steps, starts the service and waits for it to come up. Each stage
 * reports progress, writes an update log line and records a telemetry stage with a rising
 * percentage. The serviceBinaryUpdated flag decides what a failure does. If CanAutoRollback
 * rejects it, the new version is kept and restarted; otherwise the installation manager rolls back
 * and the old binary path is restored. In every case, the finally block restarts the dependents
 * that the supervisor stopped.
 */
using DRADEREX.Eclipse.Models;
using DRADEREX.Eclipse.Models.Telemetry;
using Microsoft.Extensions.Logging;

namespace DRADEREX.Eclipse.Updates;

/// <summary>
/// Service for updating managed workloads
/// </summary>
public partial class WorkloadUpdateService : IWorkloadUpdateService
{
    /// <summary>
    /// Update a Managed mode workload
    /// </summary>
    public async Task<WorkloadUpdateResult> UpdateManagedWorkloadAsync(
        WorkloadDefinition workload,
        IProgress<WorkloadUpdateProgress>? progress,
        CancellationToken cancellationToken)
    {
        // These locals are declared before the try so that the catch and finally blocks can read
        // whatever stage the update reached.
        var result = new WorkloadUpdateResult { WorkloadId = workload.Id };
        // Stays null until captured just before the stop step; the rollback branch restores it
        // only when it is non-empty.
        string? previousBinaryPath = null;
        string? newBinaryPath = null;
        // Starts empty so the finally block has nothing to restart when a failure or early return
        // happens before the service is stopped.
        IReadOnlyList<string> dependentsToRestart = Array.Empty<string>();
        System.Diagnostics.Activity? telemetryContext = null;
        ActivityLog? activityLogContext = null;
        var serviceBinaryUpdated = false;  // True once the service binary path points at the new version.

        try
        {
            _logger.LogInformation("Starting Managed mode update for workload {WorkloadId}", workload.Id);
            await LogUpdateStepAsync(workload.Id, $"Starting managed service update for {workload.Id}");

            // In this method the channel is only passed to telemetry.
            var channel = Configuration.DefaultChannel;

            // Step 1: Check for updates
            await ReportProgressAsync(workload.Id, UpdateStatus.Checking, progress);
            // This check runs before any telemetry is started, so an exception thrown here reaches
            // the catch block with a null telemetry context.
            var updateInfo = await CheckForUpdateAsync(workload.Id, cancellationToken);

            // A missing check result, no newer version, or no package to download all end the
            // update here as a failure without throwing; the finally block still runs, with an
            // empty dependents list.
            if (updateInfo == null || !updateInfo.UpdateAvailable || updateInfo.PackageInfo == null)
            {
                result.Success = false;
                result.ErrorMessage = updateInfo?.StatusDetail ?? "No update available";
                return result;
            }

            result.PreviousVersion = updateInfo.CurrentVersion;
            // NewVersion is recorded here, so it is already set by the time the catch block
            // persists it as the installed version.
            result.NewVersion = updateInfo.AvailableVersion;

            await LogUpdateStepAsync(
                workload.Id,
                $"Update available: {updateInfo.CurrentVersion} → {updateInfo.AvailableVersion}");

            // Start telemetry activity
            activityLogContext = ActivityLogService?.StartActivity(
                ActivityType.Update,
                workload.Id,
                workload.Name,
                updateInfo.CurrentVersion,
                updateInfo.AvailableVersion);

            // The returned Activity carries all later stage tracking and is disposed on each exit
            // path; a null version is reported as "unknown".
            telemetryContext = _telemetryService.TrackUpdateStart(
                workload.Id,
                updateInfo.CurrentVersion ?? "unknown",
                updateInfo.AvailableVersion ?? "unknown",
                channel);
            // Both ActivityLogService and the activity context may be null, in which case a null
            // ActivityId is passed.
            ActivityLogService?.Log(activityLogContext?.ActivityId, ActivityLogSeverity.Info, "Downloading package...", "Downloading");

            // Step 2: Download new version
            await LogUpdateStepAsync(workload.Id, "Downloading package...");
            await ReportProgressAsync(workload.Id, UpdateStatus.Downloading, progress);

            // Stage percentages rise in order: downloading 0, installing 20, stopping 35,
            // activating 50, configuring_service 60, post_install 70, starting 80, verifying 90,
            // completed 100.
            _telemetryService.TrackUpdateProgress(telemetryContext, workload.Id, "downloading", 0);

            // Packages are downloaded into a shared ".downloads" folder under the workloads
            // directory; CreateDirectory does nothing if the folder already exists.
            var downloadDir = Path.Combine(Configuration.WorkloadsDirectory, ".downloads");
            Directory.CreateDirectory(downloadDir);

            var downloadedPackage = await _nuGetClient.DownloadPackageAsync(
                updateInfo.PackageInfo,
                downloadDir,
                CreateDownloadProgress(workload.Id, null),
                cancellationToken);

            await LogUpdateStepAsync(workload.Id, "Package downloaded");

            // Step 3: Install new version
            await LogUpdateStepAsync(workload.Id, $"Installing version {updateInfo.AvailableVersion}...");
            await ReportProgressAsync(workload.Id, UpdateStatus.Installing, progress);

            _telemetryService.TrackUpdateProgress(telemetryContext, workload.Id, "installing", 20);

            var installResult = await _installationManager.InstallVersionAsync(
                workload.Id,
                updateInfo.AvailableVersion!,
                downloadedPackage,
                cancellationToken);

            // A failed install throws into the catch block while serviceBinaryUpdated is still
            // false, so the rollback path is taken.
            if (!installResult.Success)
            {
                throw new InvalidOperationException($"Installation failed: {installResult.ErrorMessage}");
            }

            await LogUpdateStepAsync(workload.Id, "Installation complete");
            var expectedBinaryName = GetExecutableNameForWorkloadType(workload.Type);
            // The new binary path combines the installation folder with the executable name for
            // the workload type; the current path is captured next, while the service still points
            // at the old binary.
            newBinaryPath = Path.Combine(installResult.InstallationPath, expectedBinaryName);

            // Capture previous binary path before stopping service
            previousBinaryPath = GetCurrentServiceBinaryPath(workload.ServiceName);

            // Step 4: Stop service
            await LogUpdateStepAsync(workload.Id, $"Stopping service {workload.ServiceName}...");
            await ReportProgressAsync(workload.Id, UpdateStatus.Stopping, progress);

            _telemetryService.TrackUpdateProgress(telemetryContext, workload.Id, "stopping", 35);
            // The supervisor returns the workloads it stopped along with this one, and the finally
            // block restarts them however the update ends.
            dependentsToRestart = await SupervisorService.StopWorkloadForUpdateAsync(workload.Id, cancellationToken);
            // Waits for the service to actually stop, so that activation and the binary path
            // change happen only after it is down.
            await WaitForServiceToStopAsync(workload.ServiceName, cancellationToken);

            await LogUpdateStepAsync(workload.Id, $"Service {workload.ServiceName} stopped");

            // Step 5: Activate new version
            _telemetryService.TrackUpdateProgress(telemetryContext, workload.Id, "activating", 50);
            // Activation runs only after the stop, and a failure here still leads to rollback
            // because the flag has not been set yet.
            var activationResult = await _installationManager.ActivateNextVersionAsync(workload.Id);
            if (!activationResult.Success)
            {
                throw new InvalidOperationException($"Version activation failed: {activationResult.ErrorMessage}");
            }


            _telemetryService.TrackUpdateProgress(telemetryContext, workload.Id, "configuring_service", 60);

            // A false return throws before the flag is set, so the service path is known to still
            // be the old one when rollback runs.
            var pathUpdated = await ProcessManager.UpdateServiceBinaryPathAsync(workload.ServiceName, newBinaryPath);
            if (!pathUpdated)
            {
                throw new InvalidOperationException($"Failed to update service binary path for {workload.ServiceName}");
            }

            _telemetryService.TrackUpdateProgress(telemetryContext, workload.Id, "post_install", 70);
            // Run post-install steps
            serviceBinaryUpdated = true;
            // Post-install runs after the flag is set, so from here on any failure reaches the
            // catch block with serviceBinaryUpdated true.
            await RunPostInstallStepsAsync(workload.Type, installResult.InstallationPath, workload.Id);

            // Step 6: Start service with new version
            await LogUpdateStepAsync(workload.Id, $"Starting service {workload.ServiceName}...");
            await ReportProgressAsync(workload.Id, UpdateStatus.Starting, progress);

            _telemetryService.TrackUpdateProgress(telemetryContext, workload.Id, "starting", 80);
            await SupervisorService.StartWorkloadAsync(workload.Id);

            // Step 7: Verify service started
            await LogUpdateStepAsync(workload.Id, "Verifying health...");
            await ReportProgressAsync(workload.Id, UpdateStatus.Verifying, progress);

            _telemetryService.TrackUpdateProgress(telemetryContext, workload.Id, "verifying", 90);
            // The retry helper repeatedly calls the start wait; the delegate ignores its first
            // argument and uses only the workload id and the token.
            var started = await WaitForStartWithRetriesAsync(
                workload.Id,
                async (_, ct) => await WaitForServiceToStartAsync(workload.Id, ct),
                cancellationToken);

            // Get updated state to check for last error
            var updatedState = _workloadRegistry.GetWorkloadState(workload.Id);

            // The state read just above is used only in the failure branch, to put the status and
            // last error into the exception message.
            if (started)
            {
                // Update workload registry
                await _workloadRegistry.UpdateWorkloadStateAsync(workload.Id, state =>
                {
                    // On success the registry records the new version and clears both the version
                    // reservation and any previous error.
                    state.Version = updateInfo.AvailableVersion;
                    state.LastUpdateCheck = DateTime.UtcNow;
                    state.ReservedUntilVersion = null;
                    state.LastError = null;
                }, cancellationToken);

                await ReportProgressAsync(workload.Id, UpdateStatus.Completed, progress);
                _telemetryService.TrackUpdateProgress(telemetryContext, workload.Id, "completed", 100);
                _telemetryService.TrackUpdateComplete(telemetryContext, workload.Id, true);

                result.Success = true;
                result.CompletedAt = DateTime.UtcNow;

                ActivityLogService?.CompleteActivity(activityLogContext?.ActivityId, true);
                _logger.LogInformation(
                    "Successfully updated Managed mode workload {WorkloadId} from {OldVersion} to {NewVersion}",
                    workload.Id, result.PreviousVersion ?? "unknown", result.NewVersion);
                await LogUpdateStepAsync(workload.Id, $"Update complete — {workload.Id} is now running {result.NewVersion}");
            }
            else
            {
                // This throw reaches the catch block with the flag already set, so a service that
                // fails to start goes through CanAutoRollback and is not blindly rolled back.
                var lastError = updatedState.LastError ?? "unknown";
                throw new InvalidOperationException(
                    $"Workload failed to start after update (status: {updatedState.Status}, error: {lastError})");
            }

            // Cleanup downloaded package
            try
            {
                // The package is deleted only on the success path; failure paths leave it in the
                // downloads folder.
                File.Delete(downloadedPackage);
            }
            catch
            {
                // Ignore cleanup errors
            }

            // Cleanup old versions (keep 1 previous for rollback)
            try
            {
                // Keeps one earlier version so that a later rollback still has a version to return
                // to.
                await _installationManager.CleanupOldVersionsAsync(workload.Id, keepVersions: 1);
            }
            catch
            {
                // Ignore cleanup errors: the new version runs and has been verified
            }

            // Both cleanup blocks swallow their exceptions, so this dispose is always reached on
            // the success path.
            telemetryContext?.Dispose();
        }
        catch (Exception ex)
        {
            // Any exception lands here, including cancellation of the token, and is reported as a
            // failed update.
            _logger.LogError(ex, "Error updating Managed mode workload {WorkloadId}", workload.Id);

            ActivityLogService?.CompleteActivity(activityLogContext?.ActivityId, false, ex.Message);
            // The telemetry context is null here if the failure came from the update check.
            _telemetryService.TrackUpdateComplete(telemetryContext, workload.Id, false, ex.Message);
            _telemetryService.RecordException(telemetryContext, ex);

            result.Success = false;
            result.ErrorMessage = ex.Message;
            result.CompletedAt = DateTime.UtcNow;

            // Check if binary activation already succeeded — if so, do NOT rollback
            // Rollback only applies to failures before the new binary was activated
            if (!CanAutoRollback(serviceBinaryUpdated))
            {
                // In this branch no rollback is attempted, the new version is recorded as the
                // installed version, and RollbackSkipped tells the caller.
                await LogUpdateStepAsync(workload.Id, $"Error: {ex.Message}");
                await LogRollbackSkippedAsync(workload.Id, result.NewVersion, ex.Message);
                await PersistLeftInstalledVersionAsync(workload.Id, result.NewVersion!, cancellationToken);
                result.RollbackSkipped = true;

                // Restart the service on the new binary.
                await TryStartAfterSkippedRollbackAsync(workload.Id);

                await ReportProgressAsync(workload.Id, UpdateStatus.Failed, progress);
                telemetryContext?.Dispose();
                return result;
            }

            await LogUpdateStepAsync(workload.Id, $"Error: {ex.Message}. Rolling back...");
            await ReportProgressAsync(workload.Id, UpdateStatus.RollingBack, progress);

            _telemetryService.TrackUpdateProgress(telemetryContext, workload.Id, "rolling_back", 0);

            try
            {
                // The logged message shows this call rolls back the installation manager's version
                // pointers; the service binary path is restored separately below.
                var rollbackResult = await _installationManager.RollbackAsync(workload.Id);

                if (rollbackResult.Success)
                {
                    _logger.LogInformation("Rolled back pointers for {WorkloadId} to version {Version}",
                        workload.Id, rollbackResult.RolledBackToVersion);
                    await LogUpdateStepAsync(workload.Id, $"Rolled back to {rollbackResult.RolledBackToVersion}");

                    // Restore the original service binary path before restarting
                    if (!string.IsNullOrEmpty(previousBinaryPath) && !string.IsNullOrEmpty(workload.ServiceName))
                    {
                        // The return value is ignored here, so the service is started even if
                        // restoring the path fails.
                        await ProcessManager.UpdateServiceBinaryPathAsync(workload.ServiceName, previousBinaryPath);
                    }

                    // Start service with previous version
                    await SupervisorService.StartWorkloadAsync(workload.Id);

                    // Update registry
                    await _workloadRegistry.UpdateWorkloadStateAsync(workload.Id, state =>
                    {
                        // The registry records the version rolled back to and keeps the update
                        // error as LastError.
                        state.Version = rollbackResult.RolledBackToVersion;
                        state.LastError = ex.Message;
                    }, cancellationToken);
                }
                else
                {
                    _logger.LogError("Rollback failed for {WorkloadId}: {Error}",
                        workload.Id, rollbackResult.ErrorMessage);

                    // Try to restart service with whatever is there
                    try
                    {
                        // Best effort: whatever version is currently active is started, and any
                        // failure is swallowed.
                        await SupervisorService.StartWorkloadAsync(workload.Id);
                    }
                    catch
                    {
                        // Ignore if this fails
                    }
                }
            }
            catch (Exception rollbackEx)
            {
                // A rollback exception is only logged, so the result keeps the original update
                // error.
                _logger.LogError(rollbackEx, "Exception during rollback for {WorkloadId}", workload.Id);
            }

            await ReportProgressAsync(workload.Id, UpdateStatus.Failed, progress);
            telemetryContext?.Dispose();
        }
        finally
        {
            // Runs on every exit, including the early no-update return and the rollback-skipped
            // return.
            await RestartStoppedDependentsAsync(dependentsToRestart);
        }

        return result;
    }
}
