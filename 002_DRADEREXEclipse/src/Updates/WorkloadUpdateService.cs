using DRADEREX.Eclipse.Models;
using Microsoft.Extensions.Logging;

namespace DRADEREX.Eclipse.Updates;

/// <summary>
/// Service for managing workload updates, including tracking update progress,
/// handling concurrent update attempts, and providing update status information.
/// </summary>
public partial class WorkloadUpdateService : IWorkloadUpdateService
{
    /// <summary>
    /// Re-installs the version that is already running so the workload comes under managed updates.
    /// PreviousVersion and NewVersion are always equal. Returns a result instead of throwing. Only
    /// failures after the early checks reach the rollback path.
    /// </summary>
    public async Task<WorkloadUpdateResult> AdoptCurrentVersionAsync(
        string workloadId,
        IProgress<WorkloadUpdateProgressEvent>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var result = new WorkloadUpdateResult
        {
            WorkloadId = workloadId,
        };

        string? oldBinaryPath = null;
        bool serviceBinaryUpdated = false;
        IReadOnlyList<string> previouslyRunningDependentIds = Array.Empty<string>();

        // Null means another update for this workload already holds the slot. Disposing the source
        // at method exit ends this attempt's hold on it.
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
        // From here on the linked token replaces the caller's, so everything below observes both
        // the caller's cancellation and the one tied to this update slot.
        cancellationToken = linkedCts.Token;

        try
        {
            // ─── Step 1: Detect the actual current version ────────────────────
            var workload = _workloadRegistry.GetWorkload(workloadId);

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
            // A null detection falls back to the registry value. If both are null or empty,
            // adoption stops before anything is stopped or downloaded.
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
            result.NewVersion = currentVersion; // Same version - just adopting it

            // Get the NuGet package ID for this workload type
            string packageId;
            try
            {
                // Only ArgumentException is treated as "no mapping". Any other exception goes to
                // the general catch and its rollback path.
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
            // Nothing has been stopped yet, so returning here leaves the running workload
            // untouched.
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

            // A shared folder under WorkloadsDirectory; creating it when it already exists does
            // nothing.
            var downloadDir = Path.Combine(Configuration.WorkloadsDirectory, ".downloads");
            Directory.CreateDirectory(downloadDir);

            var packagePath = await _nuGetClient.DownloadPackageAsync(
                packageInfo,
                downloadDir,
                CreateDownloadProgress(workloadId, "Downloading current version"),
                cancellationToken);

            await ReportProgressAsync(workloadId, UpdateStatus.Installing, progress);

            var installResult = await _installationManager.InstallVersionAsync(
                workloadId,
                currentVersion,
                packagePath,
                cancellationToken);

            if (!installResult.Success)
            {
                // Throwing sends this into the catch block, which rolls back because the service
                // binary has not been touched yet.
                throw new InvalidOperationException($"Installation failed: {installResult.ErrorMessage}");
            }

            var executableName = GetExecutableNameForWorkloadType(workload.Type);
            var newBinaryPath = Path.Combine(installResult.InstallationPath, executableName);

            // ─── Step 3: Stop, back up, swap binary, start ────────────────────
            oldBinaryPath = GetCurrentServiceBinaryPath(workload.ServiceName);

            // Stop the workload (and its dependents) for update.
            await ReportProgressAsync(workloadId, UpdateStatus.Stopping, progress);
            // Records which dependents were running so the finally block restarts only those. If
            // this call throws, the list stays empty and no dependents are restarted.
            previouslyRunningDependentIds = await SupervisorService
                .StopWorkloadForUpdateAsync(workloadId, cancellationToken);
            // Activation swaps directories, so the process must have fully exited first, or its
            // files may still be in use.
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
            // Passes no token on purpose: once the binary has been swapped, a cancelled request
            // must not leave the workload stopped halfway through starting.
            await SupervisorService.StartWorkloadAsync(workloadId, ct: default);

            // Wait for the workload to become healthy - this is the critical gate.
            // The state is only stamped to this version AFTER the health check passes.
            await ReportProgressAsync(workloadId, UpdateStatus.Verifying, progress);

            var healthy = await WaitForStartWithRetriesAsync(
                workloadId,
                (timeout, ct) => WaitForWorkloadHealthyAsync(workloadId, timeout, ct),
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
                // The package is deleted only on success. On failure it stays in the .downloads
                // folder.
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
                    // Looked up again because the workload variable from the try block is out of
                    // scope here. It may be null if the failure happened at the first lookup.
                    var workload = _workloadRegistry.GetWorkload(workloadId);
                    var rollbackResult = await _installationManager.RollbackAsync(workloadId);

                    if (rollbackResult.Success)
                    {
                        _logger.LogInformation("Rolled back adoption for {WorkloadId}", workloadId);

                        // Restores the service path only if it was read before the failure. A
                        // failure before step 3 leaves oldBinaryPath null, and the path was never
                        // changed.
                        if (!string.IsNullOrEmpty(oldBinaryPath) && !string.IsNullOrEmpty(workload?.ServiceName))
                        {
                            await ProcessManager.UpdateServiceBinaryPathAsync(
                                workload.ServiceName,
                                oldBinaryPath);
                        }

                        // Started even if the failure happened before the stop, in which case the
                        // workload may still be running.
                        await SupervisorService.StartWorkloadAsync(workloadId, ct: default);
                    }
                    else
                    {
                        _logger.LogError(
                            "Rollback failed for {WorkloadId}: {Error}",
                            workloadId,
                            rollbackResult.ErrorMessage);

                        // Even with a failed rollback, one start attempt is made so the workload
                        // is not left down without trying. Its exception is swallowed so the
                        // failure result is still returned.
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
                // Tells the caller the workload is on the adopted binary but unverified and needs
                // manual recovery.
                result.RollbackSkipped = true;

                // Try to start the workload again; if this fails, the workload
                // stays down and manual intervention is required.
                await TryStartAfterSkippedRollbackAsync(workloadId);
            }

            // Failed is reported after the rollback or restart attempt, so progress listeners see
            // it last.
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
