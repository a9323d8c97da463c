/*
 * Reinstalls a workload's current version from its NuGet package, as a single update at a time per
 * workload id, and reports each stage through the optional progress sink and the update-step log.
 * Eclipse Classic workloads are handed to their own update method. All other workloads go through
 * a fixed sequence: resolve the version, find and download it, stop the workload, install, verify,
 * activate, run post-install steps, start and wait for readiness. Any step that throws lands in
 * the catch, which either skips rollback and tries to start the workload, or rolls back, restores
 * the service binary path and restarts. The finally block restarts whatever dependents the stop
 * step reported, on every exit path.
 */
using DRADEREX.Eclipse.Models;
using Microsoft.Extensions.Logging;

namespace DRADEREX.Eclipse.Updates;

public partial class WorkloadUpdateService : IWorkloadUpdateService
{
    /// <summary>
    /// Returns a result instead of throwing for expected refusals such as busy, unknown workload,
    /// unsupported mode, unresolvable version, unmapped type or missing package; failures after the
    /// workload is stopped are thrown on purpose so the catch handles recovery.
    /// </summary>
    public async Task<WorkloadUpdateResult> ForceRedeployAsync(string workloadId, IProgress<WorkloadUpdateProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        var result = new WorkloadUpdateResult { WorkloadId = workloadId };

        // Single-flight: only one update at a time
        using var cts = TryBeginUpdate(workloadId, cancellationToken);
        // A null source means TryBeginUpdate refused, which its comment above describes as another
        // update already running for this id. The request is rejected without touching the
        // workload.
        if (cts == null)
        {
            result.Success = false;
            result.ErrorMessage = $"An update for '{workloadId}' is already in progress";
            _logger.LogWarning("Rejected request for {WorkloadId}: an update is already running", workloadId);
            return result;
        }
        // Every later step uses the token of the source TryBeginUpdate returned; the using
        // declaration disposes that source when the method exits.
        cancellationToken = cts.Token;

        // These are declared outside the try so the catch and finally can read them. The empty
        // dependents list makes the finally a no-op when the method exits before the stop step.
        WorkloadDefinition? workload = null;
        string? serviceBinaryPathBeforeInstall = null;
        var newVersionActivated = false;
        IReadOnlyList<string> dependentsToRestart = Array.Empty<string>();
        try
        {
            // Returns inside this try still run the finally, which then restarts nothing because
            // no dependents were collected yet.
            workload = _workloadRegistry.GetWorkload(workloadId);
            if (workload == null)
            {
                result.Success = false;
                result.ErrorMessage = $"Workload '{workloadId}' not found";
                return result;
            }

            // Force redeploy doesn't apply to Monitor-only workloads
            if (workload.UpdateMode == WorkloadUpdateMode.Monitor)
            {
                result.Success = false;
                result.ErrorMessage = "Force redeploy is not supported for Monitor mode workloads";
                return result;
            }

            // Eclipse Classic workloads
            if (workload.Type == WorkloadType.EclipseClassic)
            {
                // The Eclipse Classic method's result is returned as-is, with the force flag set.
                return await UpdateEclipseClassicWorkloadAsync(workload, progress, cancellationToken, isForceRedeploy: true);
            }

            // Non-Eclipse Classic workloads with FixedInstallPath are not updatable
            if (!string.IsNullOrEmpty(workload.FixedInstallPath))
            {
                result.Success = false;
                result.ErrorMessage = "Force redeploy is not supported for workloads with fixed install paths";
                return result;
            }

            _logger.LogInformation("Starting force redeploy for workload {WorkloadId}", workloadId);

            await LogUpdateStepAsync(workloadId, "Starting force redeploy...");

            // Step 1: Resolve the version to redeploy
            var versionToRedeploy = await ResolveVersionForRedeployAsync(workload, workloadId, cancellationToken);

            // The literal "unknown" is treated the same as no version, so nothing is downloaded or
            // stopped.
            if (string.IsNullOrEmpty(versionToRedeploy) || versionToRedeploy == "unknown")
            {
                result.Success = false;
                result.ErrorMessage = "Cannot determine version to redeploy. Check the workload configuration.";
                return result;
            }

            _logger.LogInformation("Resolved version {Version} for force redeploy of {WorkloadId}", versionToRedeploy, workloadId);

            await LogUpdateStepAsync(workloadId, $"Redeploying version {versionToRedeploy}");

            // Both versions are set to the same value because a redeploy does not change the
            // version; NewVersion is later passed to LogRollbackSkippedAsync.
            result.PreviousVersion = versionToRedeploy;
            result.NewVersion = versionToRedeploy;

            // Step 2: Get package ID
            string packageId;
            // Only ArgumentException is turned into a result here; any other exception from the
            // lookup goes to the outer catch.
            try
            {
                packageId = GetPackageIdForWorkloadType(workload.Type);
            }
            catch (ArgumentException)
            {
                result.Success = false;
                result.ErrorMessage = $"No NuGet package mapping for workload type: {workload.Type}";
                return result;
            }

            // Step 3: Find the specific version on NuGet
            await ReportProgressAsync(workloadId, UpdateStatus.Checking, progress);

            // This runs before anything is stopped, so a null result leaves the running workload
            // untouched.
            var packageInfo = await _nuGetClient.FindPackageByExactVersionAsync(packageId, versionToRedeploy, cancellationToken);
            if (packageInfo == null)
            {
                result.Success = false;
                result.ErrorMessage = $"Version {versionToRedeploy} of {packageId} not found on NuGet";
                return result;
            }

            // Step 4: Download the package
            await ReportProgressAsync(workloadId, UpdateStatus.Downloading, progress);
            await LogUpdateStepAsync(workloadId, "Downloading package...");

            // CreateDirectory does nothing if the folder already exists.
            var downloadDir = Path.Combine(Configuration.WorkloadsDirectory, ".downloads");
            Directory.CreateDirectory(downloadDir);

            var packagePath = await _nuGetClient.DownloadPackageAsync(packageInfo, downloadDir, CreateDownloadProgress(workloadId, "Downloading package for redeploy"), cancellationToken);

            // Step 5: Stop the workload
            await ReportProgressAsync(workloadId, UpdateStatus.Stopping, progress);
            await LogUpdateStepAsync(workloadId, $"Stopping {workloadId}...");

            // Stopping may also stop services that depend on the workload. Their ids are kept so
            // the finally block can restart them even if a later step fails.
            dependentsToRestart = await SupervisorService.StopWorkloadForUpdateAsync(workloadId, cancellationToken);
            // With a service name, the wait targets the service; otherwise it targets the
            // workload's process.
            if (!string.IsNullOrEmpty(workload.ServiceName))
                await WaitForServiceToStopAsync(workload.ServiceName, cancellationToken);
            else
                await WaitForProcessToStopAsync(workloadId, cancellationToken);

            await LogUpdateStepAsync(workloadId, $"Stopped {workloadId}");

            // Step 6: Force install the version (overwrite existing directory)
            await ReportProgressAsync(workloadId, UpdateStatus.Installing, progress);
            await LogUpdateStepAsync(workloadId, "Installing fresh copy...");

            // A failed install is turned into an exception so the catch decides on rollback; at
            // this point newVersionActivated is still false.
            var installResult = await _installationManager.InstallVersionAsync(
                workloadId, versionToRedeploy, packagePath, cancellationToken);

            if (!installResult.Success)
            {
                throw new InvalidOperationException($"Installation failed: {installResult.ErrorMessage}");
            }

            var expectedExe = GetExecutableNameForWorkloadType(workload.Type);
            // The null-forgiving operator relies on a successful install result carrying an
            // installation path.
            var binaryPath = Path.Combine(installResult.InstallationPath!, expectedExe);
            // The executable expected for the workload type must exist in the installed folder
            // before anything is activated.
            if (!File.Exists(binaryPath))
            {
                throw new InvalidOperationException(
                    $"Installation verification failed: {expectedExe} not found at {installResult.InstallationPath}");
            }

            // Step 7: Activate the new version (move next -> current)
            var activateResult = await _installationManager.ActivateNextVersionAsync(workloadId);
            if (!activateResult.Success)
            {
                throw new InvalidOperationException(
                    $"Version activation failed: {activateResult.ErrorMessage}");
            }

            // Step 8: Managed service - update ImagePath before starting
            if (workload.UpdateMode == WorkloadUpdateMode.Managed && !string.IsNullOrEmpty(workload.ServiceName))
            {
                // The old service path is captured only for Managed workloads with a service name,
                // so the catch restores it only in that case.
                serviceBinaryPathBeforeInstall = GetCurrentServiceBinaryPath(workload.ServiceName);

                var binPathUpdated = await ProcessManager.UpdateServiceBinaryPathAsync(
                    workload.ServiceName,
                    binaryPath);

                // A false return is thrown; newVersionActivated is still false, so the catch sees
                // the failure as happening before activation.
                if (!binPathUpdated)
                {
                    throw new InvalidOperationException($"Failed to update service binary path for {workload.ServiceName}");
                }
            }

            // Set this BEFORE post-install/start - once we activate the new version,
            // rollback would destroy the upgrade if the new version is broken
            newVersionActivated = true;

            // Step 9: Run post-install steps
            await RunPostInstallStepsAsync(workload.Type, installResult.InstallationPath!, workloadId);

            // Step 10: Start the workload and verify
            await ReportProgressAsync(workloadId, UpdateStatus.Starting, progress);
            await LogUpdateStepAsync(workloadId, $"Starting {workloadId}...");

            // StartWorkloadAsync receives no token, so cancellation is observed only once
            // verification begins.
            await SupervisorService.StartWorkloadAsync(workloadId);

            await ReportProgressAsync(workloadId, UpdateStatus.Verifying, progress);
            // The delegate first waits the delay the retry helper passes in, skipping zero, then
            // asks whether the workload is ready. Cancelling the token during the delay throws
            // into the catch.
            var startSucceeded = await WaitForStartWithRetriesAsync(
                workloadId,
                async (delay, ct) =>
                {
                    if (delay > TimeSpan.Zero)
                    {
                        await Task.Delay(delay, ct);
                    }
                    return await IsWorkloadReadyAsync(workloadId, ct);
                },
                cancellationToken);

            if (startSucceeded)
            {
                // The recorded version is written only after the workload has passed the readiness
                // check.
                await _workloadRegistry.UpdateWorkloadStateAsync(workloadId, state =>
                {
                    state.Version = versionToRedeploy;
                }, cancellationToken);

                await ReportProgressAsync(workloadId, UpdateStatus.Completed, progress);

                result.Success = true;
                result.CompletedAt = DateTime.UtcNow;

                await LogUpdateStepAsync(workloadId, $"Force redeploy of {versionToRedeploy} completed successfully");
                _logger.LogInformation("Successfully force redeployed version {Version} for workload {WorkloadId}", versionToRedeploy, workloadId);
            }
            else
            {
                // This failure happens after activation, so CanAutoRollback receives true.
                throw new InvalidOperationException("Workload failed health check after force redeploy");
            }

            // Deleting the downloaded package is best effort; any exception is swallowed so it
            // cannot turn a success into a failure.
            try { File.Delete(packagePath); } catch { }

            return result;
        }
        catch (Exception ex)
        {
            // This catches failures from any step, including cancellation and the exceptions
            // thrown above.
            _logger.LogError(ex, "Error during force redeploy for workload {WorkloadId}", workloadId);

            result.Success = false;
            result.ErrorMessage = ex.Message;
            result.CompletedAt = DateTime.UtcNow;

            // When CanAutoRollback refuses, the installed files stay as they are and only a start
            // is attempted.
            if (!CanAutoRollback(newVersionActivated))
            {
                await LogUpdateStepAsync(workloadId, $"Error: {ex.Message}");
                await LogRollbackSkippedAsync(workloadId, result.NewVersion, ex.Message);
                // RollbackSkipped tells the caller that the workload may now be running the
                // redeployed files, or not running at all.
                result.RollbackSkipped = true;

                // Step 10b: Ensure workload is running
                await TryStartAfterSkippedRollbackAsync(workloadId);

                await ReportProgressAsync(workloadId, UpdateStatus.Failed, progress);
                return result;
            }

            await LogUpdateStepAsync(workloadId, $"Error: {ex.Message}. Rolling back...");
            await ReportProgressAsync(workloadId, UpdateStatus.RollingBack, progress);

            try
            {
                // The definition is read again because the exception may have come from the first
                // lookup, leaving workload null; the null-conditional below covers that case.
                workload = _workloadRegistry.GetWorkload(workloadId);
                var rollbackResult = await _installationManager.RollbackAsync(workloadId);

                if (rollbackResult.Success)
                {
                    _logger.LogInformation("Rolled back force redeploy for {WorkloadId}", workloadId);

                    // Step 11: Managed service - restore original binary path after rollback
                    if (!string.IsNullOrEmpty(serviceBinaryPathBeforeInstall) && !string.IsNullOrEmpty(workload?.ServiceName))
                    {
                        // The binary path is restored before the start, so the service launches
                        // from the rolled-back location.
                        await ProcessManager.UpdateServiceBinaryPathAsync(
                            workload.ServiceName,
                            serviceBinaryPathBeforeInstall);
                    }

                    await SupervisorService.StartWorkloadAsync(workloadId);
                }
                else
                {
                    // If rollback fails, the start is still attempted and any exception from it is
                    // ignored.
                    _logger.LogError("Rollback failed for {WorkloadId}: {Error}", workloadId, rollbackResult.ErrorMessage);
                    // Still try to start with whatever version is in current/
                    try
                    {
                        await SupervisorService.StartWorkloadAsync(workloadId);
                    }
                    catch { /* Best effort */ }
                }
            }
            catch (Exception rollbackEx)
            {
                // Rollback exceptions are logged and swallowed, so Failed is still reported and
                // the result returned.
                _logger.LogError(rollbackEx, "Exception during rollback for {WorkloadId}", workloadId);
            }

            await ReportProgressAsync(workloadId, UpdateStatus.Failed, progress);
            return result;
        }
        finally
        {
            // This runs after every return, including early ones and cancellation, so dependents
            // stopped alongside the workload are restarted whatever the outcome.
            await RestartStoppedDependentsAsync(dependentsToRestart);
        }
    }
}
