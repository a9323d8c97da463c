/*
 * Updates every registered workload that has an available update as one coordinated batch, and
 * returns a result per workload id. Eclipse Classic workloads are updated one at a time first; the
 * rest are downloaded, stopped in reverse dependency order, installed in dependency order, then
 * started and health-checked. Most workloads are started right after their install so later
 * installers can use them. If an install fails, or a health check fails after all installs
 * succeeded, workloads whose new version has not yet run are rolled back and the others are left
 * on their new version. The lists `installedWorkloads`, `newVersionExecuted`, `earlyStarted` and
 * `failedWorkloadId` carry state between phases. A finally block restarts outside dependents
 * stopped along the way and deletes staged packages only after full success.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using DRADEREX.Eclipse.Models;
using DRADEREX.Eclipse.Models.Telemetry;

namespace DRADEREX.Eclipse.Updates;

/// <summary>
/// Coordinates checking for and applying updates to workloads.
/// </summary>
public partial class WorkloadUpdateService : IWorkloadUpdateService
{
    /// <summary>
    /// Runs the whole batch under one cancellation source from `TryBeginUpdate("*")` and fills one
    /// `WorkloadUpdateResult` per touched workload id. The phases are: pre-download, stop, install
    /// with early start, then install-only recording or start plus health verification with
    /// optional rollback. Setting `installOnly` stops after recording versions and starts nothing
    /// in the batch. Only dependents stopped alongside are restarted in that case. The returned
    /// dictionary is empty when the request is refused or nothing needs updating.
    /// </summary>
    public async Task<Dictionary<string, WorkloadUpdateResult>> UpdateMultipleInPlaceAsync(
        CancellationToken cancellationToken,
        IProgress<(string WorkloadId, UpdateStatus Status)>? progress = null,
        bool installOnly = false)
    {
        // Filled as workloads are processed. It is returned as-is on every early exit, so callers
        // get an empty dictionary when nothing was attempted.
        var results = new Dictionary<string, WorkloadUpdateResult>();

        // A null source means the request was refused and nothing was checked or stopped. The
        // `using` disposes the source when the method ends, after the finally block below has run.
        using var localCts = TryBeginUpdate("*", cancellationToken);
        if (localCts == null)
        {
            _logger.LogWarning("Rejected batch update request: one is already running");
            return results;
        }
        // Reassigning the parameter makes every later await observe the local source's token, so
        // cancelling that source stops downloads, waits and the health delay alike.
        cancellationToken = localCts.Token;

        // A workload qualifies only when the check returned an entry for its id and that entry
        // reports an update, so ids missing from `updates` are ignored rather than throwing.
        var updates = await CheckForUpdatesAsync(cancellationToken);
        var workloadsToUpdate = _workloadRegistry.GetWorkloads()
            .Where(w => updates.ContainsKey(w.Id) && updates[w.Id].UpdateAvailable)
            .ToList();

        // Returning here happens before the try block, so no staging directory is created and the
        // finally logic does not run.
        if (!workloadsToUpdate.Any())
        {
            _logger.LogInformation("No workloads need updating");
            return results;
        }

        // Handle Eclipse.Classic workloads separately
        var eclipseClassicWorkloads = workloadsToUpdate
            .Where(w => w.Type == WorkloadType.EclipseClassic)
            .ToList();

        // Eclipse Classic workloads take their own single-workload path and are removed from the
        // batch list, so no later phase stops, installs or starts them. Their results still count
        // toward the finally block's all-succeeded check.
        foreach (var workload in eclipseClassicWorkloads)
        {
            workloadsToUpdate.Remove(workload);
            results[workload.Id] = await UpdateEclipseClassicWorkloadAsync(workload, null, cancellationToken, false);
        }

        // When every qualifying workload was Eclipse Classic, the method returns their results
        // here, again before the try block.
        if (!workloadsToUpdate.Any())
        {
            return results;
        }

        await LogUpdateStepAsync("*", $"Starting batch update for {workloadsToUpdate.Count} workloads");

        // Values may be null when `ActivityLogService` is null or returns no activity, so every
        // later use checks both the key and the value.
        var activityLogs = new Dictionary<string, ActivityLog?>();
        // Pre-download every package up front so each one's dependency manifest
        // can be resolved before anything is stopped.
        var dependencyManifests = new Dictionary<string, DependencyManifest?>();
        // Only packages downloaded in the loop below land here. In-place bundles are deleted where
        // they are installed and never reach the finally cleanup.
        var downloadedPackages = new Dictionary<string, string>(); // workloadId -> package path
        // Workloads outside the batch that the Supervisor stopped alongside a
        // batch workload; restarted once the batch is over.
        var stoppedDependents = new List<string>();

        // The finally block runs on normal completion, on the install-only return and on any
        // exception that escapes, such as a failed download or a cancelled wait. Outside
        // dependents are therefore restarted in every case once the try block is entered.
        try
        {
        // `CreateDirectory` does nothing when the directory already exists, so a package kept from
        // an earlier failed run stays in place.
        var packageStagingDir = Path.Combine(Configuration.WorkloadsDirectory, ".downloads");
        Directory.CreateDirectory(packageStagingDir);

        // Downloads happen before anything is stopped, so a download exception here escapes with
        // every workload still running.
        foreach (var workload in workloadsToUpdate)
        {
            var update = updates[workload.Id];

            // One activity is opened per batch workload. It is completed later by whichever phase
            // settles that workload's outcome.
            activityLogs[workload.Id] = ActivityLogService?.StartActivity(
                ActivityType.Update,
                workload.Id,
                workload.Name ?? workload.Id,
                update.CurrentVersion,
                update.AvailableVersion);

            // Three cases: a NuGet package is downloaded and its manifest read; an in-place
            // workload with a bundle URL gets a null manifest; a workload matching neither gets no
            // manifest entry at all.
            if (update.PackageInfo != null)
            {
                await LogUpdateStepAsync(workload.Id, $"Downloading {workload.Id} package...");
                ActivityLogService?.Log(activityLogs[workload.Id]?.ActivityId, ActivityLogSeverity.Info, $"Downloading package for {workload.Id}", "Downloading");
                _logger.LogInformation("Pre-downloading package for {WorkloadId} to check dependencies", workload.Id);

                // No catch surrounds this call, so a failed download ends the whole batch through
                // the finally block.
                var packagePath = await _nuGetClient.DownloadPackageAsync(
                    update.PackageInfo,
                    packageStagingDir,
                    CreateDownloadProgress(workload.Id, $"Downloading {workload.Id}"),
                    cancellationToken);

                // This path is handed to InstallVersionedWorkloadAsync later so the package is not
                // downloaded twice.
                downloadedPackages[workload.Id] = packagePath;

                // Reading the manifest here lets `GetUpdateOrder` see the new versions'
                // dependencies rather than the installed ones'.
                dependencyManifests[workload.Id] =
                    await _nuGetClient.ExtractDependencyManifestAsync(packagePath);

                await LogUpdateStepAsync(workload.Id, $"Downloaded {workload.Id}");
                ActivityLogService?.Log(activityLogs[workload.Id]?.ActivityId, ActivityLogSeverity.Info, $"Downloaded {workload.Id}", "Downloaded");
            }
            else if (!string.IsNullOrEmpty(workload.FixedInstallPath) && !string.IsNullOrEmpty(update.PackageUrl))
            {
                // In-place-installed workload: its bundle is downloaded at install time.
                dependencyManifests[workload.Id] = null;
            }
        }

        // Determine install order from what was actually downloaded/resolved.
        var baseOrder = _compatibilityService.GetUpdateOrder(dependencyManifests);
        // Drops any id from the computed order that has no update entry, so later `updates[...]`
        // lookups on `sortedWorkloads` cannot miss.
        var sortedWorkloads = baseOrder.Where(id => updates.ContainsKey(id)).ToList();
        _logger.LogInformation("Update order determined: {Order}", string.Join(" -> ", sortedWorkloads));
        await LogUpdateStepAsync("*", $"Update order: {string.Join(" → ", sortedWorkloads)}");

        // Stop every workload in the batch BEFORE anything is installed, in
        // REVERSE dependency order (dependents first).
        var stopOrder = sortedWorkloads.AsEnumerable().Reverse().ToList();
        _logger.LogInformation("Stopping all workloads before batch update: {Order}", string.Join(" -> ", stopOrder));

        // Each workload is fully stopped, including waiting for its service or process to exit,
        // before the next one is asked to stop.
        foreach (var workloadId in stopOrder)
        {
            await LogUpdateStepAsync(workloadId, $"Stopping {workloadId}...");

            if (activityLogs.TryGetValue(workloadId, out var activity) && activity != null)
            {
                ActivityLogService?.Log(activity.ActivityId, ActivityLogSeverity.Info, $"Stopping {workloadId} for batch update", "Stopping");
            }

            // Status goes both to the caller's optional progress sink and to the event
            // broadcaster. The same pairing is used in every later phase.
            progress?.Report((workloadId, UpdateStatus.Stopping));
            await _eventBroadcaster.BroadcastUpdateStatusChanged(workloadId, UpdateStatus.Stopping);
            await _eventBroadcaster.BroadcastUpdateProgress(workloadId, GetProgressPercentage(UpdateStatus.Stopping));

            // Routed through the Supervisor, the sole process lifecycle manager.
            var stoppedAlongside = await SupervisorService.StopWorkloadForUpdateAsync(workloadId, cancellationToken);

            foreach (var dependentId in stoppedAlongside)
            {
                // Only ids outside the batch are kept, because batch workloads are started by the
                // later phases. Comparison ignores case, so "Api" and "api" count as one entry.
                if (!sortedWorkloads.Contains(dependentId, StringComparer.OrdinalIgnoreCase)
                    && !stoppedDependents.Contains(dependentId, StringComparer.OrdinalIgnoreCase))
                {
                    stoppedDependents.Add(dependentId);
                }
            }

            // The registry result is dereferenced without a null check, so every id in the order
            // must exist in the registry.
            var stoppedWorkload = _workloadRegistry.GetWorkload(workloadId);
            // Workloads with a service name are waited on through the service; the others through
            // their process.
            if (!string.IsNullOrEmpty(stoppedWorkload.ServiceName))
            {
                await WaitForServiceToStopAsync(stoppedWorkload.ServiceName, cancellationToken);
            }
            else
            {
                await WaitForProcessToStopAsync(workloadId, cancellationToken);
            }

            await LogUpdateStepAsync(workloadId, $"Stopped {workloadId}");

            if (activityLogs.TryGetValue(workloadId, out var stopActivity) && stopActivity != null)
            {
                ActivityLogService?.Log(stopActivity.ActivityId, ActivityLogSeverity.Info, $"Stopped {workloadId}", "Stopped");
            }

            _logger.LogInformation("Workload {WorkloadId} stopped for batch update", workloadId);
        }

        // `installedWorkloads` keeps successful installs in install order with the previous
        // version path used to repoint a service during rollback. `earlyStarted` lists workloads
        // started mid-batch. `newVersionExecuted` holds ids that must never be rolled back and
        // ignores case.
        var installedWorkloads = new List<(string WorkloadId, string? PreviousVersionPath)>();
        var earlyStarted = new List<string>();
        var newVersionExecuted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Set to the first workload whose install or early start fails. Once set, later workloads
        // are skipped, and the later phases neither record new versions nor run the health
        // rollback.
        string? failedWorkloadId = null;

        // Now install each workload's already-downloaded package in
        // dependency order (dependencies first).
        for (int i = 0; i < sortedWorkloads.Count; i++)
        {
            var workloadId = sortedWorkloads[i];
            var workload = _workloadRegistry.GetWorkload(workloadId);
            var update = updates[workloadId];

            await LogUpdateStepAsync(workloadId, $"Installing {workloadId} v{update.AvailableVersion}...");

            if (activityLogs.TryGetValue(workloadId, out var installActivity) && installActivity != null)
            {
                ActivityLogService?.Log(installActivity.ActivityId, ActivityLogSeverity.Info, $"Installing {workloadId} v{update.AvailableVersion}", "Installing");
            }

            progress?.Report((workloadId, UpdateStatus.Installing));
            await _eventBroadcaster.BroadcastUpdateStatusChanged(workloadId, UpdateStatus.Installing);
            await _eventBroadcaster.BroadcastUpdateProgress(workloadId, GetProgressPercentage(UpdateStatus.Installing));

            bool success;
            string? previousVersionPath = null;
            string? installedVersion = null;
            string? errorMessage = null;

            // In-place workloads download a bundle from `PackageUrl` into the staging directory
            // and install it into their fixed path; `previousVersionPath` stays null, so their
            // rollback never repoints a service. The others go through
            // `InstallVersionedWorkloadAsync`, which is handed the pre-downloaded package path
            // when there is one.
            if (!string.IsNullOrEmpty(workload.FixedInstallPath) && !string.IsNullOrEmpty(update.PackageUrl))
            {
                // In-place-installed workload: download its bundle and install it
                // into its fixed directory.
                var packagePath = Path.Combine(packageStagingDir, $"{workloadId}-{update.AvailableVersion}.zip");
                // Any exception from download, install or the RavenDB step becomes a failed result
                // here instead of escaping, so the normal failure handling below still runs.
                try
                {
                    await LogUpdateStepAsync(workloadId, $"Downloading {workloadId}...");

                    await DownloadFileAsync(update.PackageUrl!, packagePath, null, cancellationToken);

                    var installResult = await _installationManager.InstallInPlaceAsync(
                        workloadId,
                        update.AvailableVersion!,
                        packagePath,
                        workload.FixedInstallPath!,
                        cancellationToken);

                    success = installResult.Success;
                    installedVersion = update.AvailableVersion;
                    errorMessage = installResult.ErrorMessage;

                    // RavenDB post-install runs only after a successful in-place install; a throw
                    // from it is caught below and turns the install into a failure.
                    if (success && workload.Type == WorkloadType.RavenDB)
                    {
                        await RunRavenDbPostInstallAsync(workload.FixedInstallPath!);
                    }

                    // The bundle is deleted on success and failure alike.
                    try { File.Delete(packagePath); }
                    catch
                    {
                        // Best-effort: a leftover downloaded package is harmless
                    }
                }
                catch (Exception downloadEx)
                {
                    success = false;
                    installedVersion = update.AvailableVersion;
                    errorMessage = downloadEx.Message;
                    try { File.Delete(packagePath); } catch { }
                }
            }
            else
            {
                (success, previousVersionPath, installedVersion, errorMessage) = await InstallVersionedWorkloadAsync(
                    workload,
                    update.PackageInfo!,
                    update.AvailableVersion!,
                    cancellationToken,
                    downloadedPackages.TryGetValue(workloadId, out var preDownloadedPath) ? preDownloadedPath : null);
            }

            // The result is created from the install outcome. Early start, rollback, skipping and
            // health verification later overwrite Success, ErrorMessage and CompletedAt on this
            // same object.
            results[workloadId] = new WorkloadUpdateResult
            {
                WorkloadId = workloadId,
                PreviousVersion = update.CurrentVersion,
                NewVersion = installedVersion,
                Success = success,
                ErrorMessage = errorMessage
            };

            if (success)
            {
                installedWorkloads.Add((workloadId, previousVersionPath));

                // A workload type with post-install steps is treated as if its new version has
                // already run, so it is never rolled back.
                if (GetPostInstallSteps(workload.Type).Count > 0)
                {
                    newVersionExecuted.Add(workloadId);
                }

                await LogUpdateStepAsync(workloadId, $"Installed {workloadId}");

                if (activityLogs.TryGetValue(workloadId, out var doneActivity) && doneActivity != null)
                {
                    ActivityLogService?.Log(doneActivity.ActivityId, ActivityLogSeverity.Info, $"Installed {workloadId} v{installedVersion}, starting service...", "Installed");
                }

                _logger.LogInformation("Installed {WorkloadId} version {Version} (service not yet started)",
                    workloadId, installedVersion);

                // Start the workload BEFORE moving on to the next one, so a
                // dependent's own installer can use it. Skipped in install-only
                // mode and for the last workload of the batch.
                var isLastBatchWorkload = i == sortedWorkloads.Count - 1;
                // Example: in a batch [A, B, C] with `installOnly` false, A and B are started here
                // and C is left for the start phase.
                if (!installOnly && !isLastBatchWorkload)
                {
                    // The grace period is at least 60 seconds: a configured 30 becomes 60, a
                    // missing health check gives 60, and 120 stays 120.
                    var startupGracePeriodSeconds = Math.Max(workload.HealthCheck?.StartupGracePeriodSeconds ?? 0, 60);

                    try
                    {
                        await LogUpdateStepAsync(workloadId, $"Starting {workloadId} so dependent installs can use it...");

                        progress?.Report((workloadId, UpdateStatus.Starting));
                        await _eventBroadcaster.BroadcastUpdateStatusChanged(workloadId, UpdateStatus.Starting);

                        // If this call throws, the workload is not added to the two lists below.
                        // It can then still be rolled back when it has no post-install steps.
                        await SupervisorService.StartWorkloadAsync(workloadId);

                        // Both lists are updated as soon as the start call returns and before
                        // readiness is known. A workload that then fails readiness has run its new
                        // version and is left on it rather than rolled back.
                        earlyStarted.Add(workloadId);
                        newVersionExecuted.Add(workloadId);

                        // The retry window is the larger of the configured retry timeout and the
                        // grace period. Example: a 30-second retry setting with a 90-second grace
                        // period gives 90 seconds.
                        var retryTimeout = TimeSpan.FromSeconds(Math.Max(Configuration.UpdateVerification.RetryVerificationTimeoutSeconds, startupGracePeriodSeconds));
                        var ready = await WaitForStartWithRetriesAsync(
                            workloadId,
                            (timeout, ct) => WaitForWorkloadReadyAsync(workload, timeout, ct),
                            cancellationToken,
                            TimeSpan.FromSeconds(startupGracePeriodSeconds),
                            retryTimeout);

                        if (!ready)
                        {
                            success = false;
                            errorMessage = $"{workloadId} did not become ready within {startupGracePeriodSeconds}s after install";
                            _logger.LogError("Mid-install readiness check failed for {WorkloadId}: {Error}", workloadId, errorMessage);
                        }
                        else
                        {
                            await LogUpdateStepAsync(workloadId, $"{workloadId} ready");
                        }
                    }
                    catch (Exception ex)
                    {
                        success = false;
                        errorMessage = $"Failed to start {workloadId} after install: {ex.Message}";
                        _logger.LogError(ex, "Failed to start {WorkloadId} after install", workloadId);
                    }

                    // The result was created before this start attempt, so it is updated in place
                    // to turn a successful install into a failure.
                    if (!success)
                    {
                        results[workloadId].Success = false;
                        results[workloadId].ErrorMessage = errorMessage;
                    }
                }
            }

            // Reached when the install failed, or when the install succeeded but the early start
            // or readiness check failed. In the second case the failing workload is itself in
            // `installedWorkloads`.
            if (!success)
            {
                failedWorkloadId = workloadId;

                if (activityLogs.TryGetValue(workloadId, out var failActivity) && failActivity != null)
                {
                    ActivityLogService?.CompleteActivity(failActivity.ActivityId, false, errorMessage);
                }

                // A workload whose new version has already run is left on it;
                // only the others are rolled back.
                var rollbackTargets = installedWorkloads
                    .Where(t => !newVersionExecuted.Contains(t.WorkloadId))
                    .ToList();
                // Holds installed workloads that will stay on their new version. This can include
                // the failing workload itself when its early start ran before the failure.
                var leftOnNewVersion = installedWorkloads
                    .Select(t => t.WorkloadId)
                    .Where(id => !rollbackTargets.Any(t => t.WorkloadId == id))
                    .ToList();

                _logger.LogError("Failed to install {WorkloadId}: {Error}. Rolling back {RollbackCount} of {InstalledCount} installed workloads.",
                    workloadId, errorMessage, rollbackTargets.Count, installedWorkloads.Count);
                await LogUpdateStepAsync(workloadId, rollbackTargets.Count > 0
                    ? $"Failed to install {workloadId}: {errorMessage}. Rolling back..."
                    : $"Failed to install {workloadId}: {errorMessage}");

                // Left workloads get their new version persisted here, because later phases record
                // versions only when no failure occurred.
                foreach (var leftId in leftOnNewVersion)
                {
                    await LogRollbackSkippedAsync(leftId, results[leftId].NewVersion, errorMessage ?? "install failure");
                    await PersistLeftInstalledVersionAsync(leftId, results[leftId].NewVersion, cancellationToken);

                    results[leftId].Success = false;
                    results[leftId].RollbackSkipped = true;
                    // The failing workload keeps its own start or readiness error instead of being
                    // given the left-behind message.
                    if (!string.Equals(leftId, workloadId, StringComparison.OrdinalIgnoreCase))
                    {
                        results[leftId].ErrorMessage = $"Left on its new version after failure installing {workloadId} — an automatic rollback would not have been safe";
                    }
                    results[leftId].CompletedAt = DateTime.UtcNow;

                    progress?.Report((leftId, UpdateStatus.Failed));
                    await _eventBroadcaster.BroadcastUpdateStatusChanged(leftId, UpdateStatus.Failed);

                    if (activityLogs.TryGetValue(leftId, out var leftActivity) && leftActivity != null)
                    {
                        ActivityLogService?.CompleteActivity(leftActivity.ActivityId, false, $"Left installed after failure installing {workloadId} — rollback skipped");
                    }
                }

                foreach (var startedId in earlyStarted.AsEnumerable().Reverse()
                             .Where(id => rollbackTargets.Any(t => t.WorkloadId == id)))
                {
                    try
                    {
                        await LogUpdateStepAsync(startedId, $"Stopping {startedId} before rollback...");
                        await SupervisorService.StopWorkloadAsync(startedId, false);

                        var startedWorkload = _workloadRegistry.GetWorkload(startedId);
                        if (!string.IsNullOrEmpty(startedWorkload.ServiceName))
                        {
                            await WaitForServiceToStopAsync(startedWorkload.ServiceName, cancellationToken);
                        }
                        else
                        {
                            await WaitForProcessToStopAsync(startedId, cancellationToken);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to stop early-started workload {WorkloadId} before rollback", startedId);
                    }
                }

                // Rollback runs in reverse install order, so dependents go back before their
                // dependencies. The rollback call's own result is not inspected here, and each
                // workload is marked failed after it returns.
                foreach (var (rollbackId, previousPath) in rollbackTargets.AsEnumerable().Reverse())
                {
                    try
                    {
                        var rollbackWorkload = _workloadRegistry.GetWorkload(rollbackId);
                        await _installationManager.RollbackAsync(rollbackId);

                        // The service binary path is restored only when a previous path was
                        // recorded and the workload runs as a service.
                        if (!string.IsNullOrEmpty(previousPath) && !string.IsNullOrEmpty(rollbackWorkload.ServiceName))
                        {
                            await ProcessManager.UpdateServiceBinaryPathAsync(rollbackWorkload.ServiceName, previousPath);
                        }

                        results[rollbackId].Success = false;
                        results[rollbackId].ErrorMessage = $"Rolled back due to failure installing {workloadId}";
                        results[rollbackId].CompletedAt = DateTime.UtcNow;

                        progress?.Report((rollbackId, UpdateStatus.Failed));
                        await _eventBroadcaster.BroadcastUpdateStatusChanged(rollbackId, UpdateStatus.Failed);
                        await LogUpdateStepAsync(rollbackId, $"Rolled back due to failure installing {workloadId}");

                        if (activityLogs.TryGetValue(rollbackId, out var rollbackActivity) && rollbackActivity != null)
                        {
                            ActivityLogService?.CompleteActivity(rollbackActivity.ActivityId, false, $"Rolled back due to failure installing {workloadId}");
                        }

                        _logger.LogInformation("Rolled back {WorkloadId} after batch install failure", rollbackId);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Exception rolling back {WorkloadId} during batch install failure", rollbackId);
                    }
                }

                // Selects every workload ordered after the failing one. Example: order [A, B, C,
                // D] with B failing yields C and D. None of these had a result yet.
                foreach (var skippedId in sortedWorkloads.SkipWhile(id => id != workloadId).Skip(1))
                {
                    results[skippedId] = new WorkloadUpdateResult
                    {
                        WorkloadId = skippedId,
                        Success = false,
                        ErrorMessage = $"Skipped due to failure installing {workloadId}"
                    };

                    if (activityLogs.TryGetValue(skippedId, out var skippedActivity) && skippedActivity != null)
                    {
                        ActivityLogService?.CompleteActivity(skippedActivity.ActivityId, false, $"Skipped due to failure installing {workloadId}");
                    }
                }

                // Ends the install loop; the start or install-only phase below still runs.
                break;
            }
        }

        // Install-only mode returns after this block without starting any batch workload. The
        // finally block still restarts outside dependents.
        if (installOnly)
        {
            _logger.LogInformation("Install-only mode: skipping service start and health verification");

            foreach (var workloadId in sortedWorkloads)
            {
                // After a failure nothing is recorded here: results keep what the failure handling
                // set, and no activity is completed as successful.
                if (failedWorkloadId != null)
                {
                    break;
                }

                // Writing the new version to workload state is what marks the install as current
                // for an install-only batch.
                var updateInfo = updates[workloadId];
                await _workloadRegistry.UpdateWorkloadStateAsync(
                    workloadId,
                    workloadState => workloadState.Version = updateInfo.AvailableVersion,
                    cancellationToken);

                results[workloadId].Success = true;
                results[workloadId].CompletedAt = DateTime.UtcNow;

                progress?.Report((workloadId, UpdateStatus.Completed));
                await _eventBroadcaster.BroadcastUpdateStatusChanged(workloadId, UpdateStatus.Completed);
                await _eventBroadcaster.BroadcastUpdateProgress(workloadId, GetProgressPercentage(UpdateStatus.Completed));

                if (activityLogs.TryGetValue(workloadId, out var installOnlyActivity) && installOnlyActivity != null)
                {
                    ActivityLogService?.CompleteActivity(installOnlyActivity.ActivityId, true, null);
                }

                await LogUpdateStepAsync(workloadId, $"Installed {workloadId} v{updateInfo.AvailableVersion} (install-only)");
                _logger.LogInformation("Workload {WorkloadId} installed to {Version} (install-only, not started)",
                    workloadId, updateInfo.AvailableVersion);
            }

            return results;
        }

        // Runs both after a clean install and after an install failure with rollback. After a
        // failure, every enabled workload in the order is started on whatever version it now has.
        _logger.LogInformation("Starting all workloads after batch {Outcome}", failedWorkloadId == null ? "install" : "rollback");

        for (int i = 0; i < sortedWorkloads.Count; i++)
        {
            var workloadId = sortedWorkloads[i];
            var workload = _workloadRegistry.GetWorkload(workloadId);

            // Disabled workloads are installed but not started. The health phase later counts them
            // as successful.
            if (!workload.Enabled)
            {
                await LogUpdateStepAsync(workloadId, $"{workloadId} is disabled — installed, not started");
                continue;
            }

            await LogUpdateStepAsync(workloadId, $"Starting {workloadId}...");

            if (activityLogs.TryGetValue(workloadId, out var startActivity) && startActivity != null)
            {
                ActivityLogService?.Log(startActivity.ActivityId, ActivityLogSeverity.Info, $"Starting {workloadId}", "Starting");
            }

            progress?.Report((workloadId, UpdateStatus.Starting));
            await _eventBroadcaster.BroadcastUpdateStatusChanged(workloadId, UpdateStatus.Starting);
            await _eventBroadcaster.BroadcastUpdateProgress(workloadId, GetProgressPercentage(UpdateStatus.Starting));

            await SupervisorService.StartWorkloadAsync(workloadId);

            // Only in a clean batch does starting here mark the workload as having run its new
            // version. This protects it from the health-check rollback below.
            if (failedWorkloadId == null)
            {
                newVersionExecuted.Add(workloadId);
            }

            await LogUpdateStepAsync(workloadId, $"Started {workloadId}");

            // Every workload but the last waits for readiness so its dependents start against a
            // ready service. A timeout here is only logged; the health phase decides the outcome.
            if (i < sortedWorkloads.Count - 1)
            {
                var startupGracePeriodSeconds = Math.Max(workload.HealthCheck?.StartupGracePeriodSeconds ?? 0, 60);
                var readyTimeout = TimeSpan.FromSeconds(startupGracePeriodSeconds);

                await LogUpdateStepAsync(workloadId, $"Waiting up to {startupGracePeriodSeconds}s for {workloadId} to be ready before starting dependents...");

                var ready = await WaitForWorkloadReadyAsync(workload, readyTimeout, cancellationToken);
                if (!ready)
                {
                    await LogUpdateStepAsync(workloadId, $"{workloadId} not ready within {startupGracePeriodSeconds}s — continuing; Phase 5 will verify health");
                }
            }
        }

        await LogUpdateStepAsync("*", "Verifying health of all workloads...");
        // A fixed five-second pause before reading states. It is cancellable, and a cancellation
        // ends the method through the finally block.
        await Task.Delay(5000, cancellationToken);

        var allHealthy = true;
        foreach (var workloadId in sortedWorkloads)
        {
            var state = _workloadRegistry.GetWorkloadState(workloadId);
            var isDisabled = _workloadRegistry.GetWorkload(workloadId)?.Enabled == false;

            // A workload that is enabled and not yet running gets extra readiness retries with
            // default timeouts, but only in a clean batch. Its state is re-read afterwards, and
            // the wait's own return value is not used.
            if (!isDisabled && state.Status != WorkloadStatus.Running && failedWorkloadId == null)
            {
                await WaitForStartWithRetriesAsync(
                    workloadId,
                    (timeout, ct) => WaitForWorkloadReadyAsync(_workloadRegistry.GetWorkload(workloadId), timeout, ct),
                    cancellationToken);
                state = _workloadRegistry.GetWorkloadState(workloadId);
            }

            // A workload counts as healthy when it is running or disabled, and only in a clean
            // batch. After an install failure neither branch runs, so results stay as the failure
            // handling left them.
            if ((state.Status == WorkloadStatus.Running || isDisabled) && failedWorkloadId == null)
            {
                var updateInfo = updates[workloadId];
                // The new version is written to state only here or in install-only mode, and only
                // for a clean batch.
                await _workloadRegistry.UpdateWorkloadStateAsync(
                    workloadId,
                    workloadState => workloadState.Version = updateInfo.AvailableVersion,
                    cancellationToken);

                results[workloadId].Success = true;
                results[workloadId].CompletedAt = DateTime.UtcNow;

                progress?.Report((workloadId, UpdateStatus.Completed));
                await _eventBroadcaster.BroadcastUpdateStatusChanged(workloadId, UpdateStatus.Completed);
                await _eventBroadcaster.BroadcastUpdateProgress(workloadId, GetProgressPercentage(UpdateStatus.Completed));

                if (activityLogs.TryGetValue(workloadId, out var healthyActivity) && healthyActivity != null)
                {
                    ActivityLogService?.CompleteActivity(healthyActivity.ActivityId, true, null);
                }

                await LogUpdateStepAsync(workloadId, $"{workloadId} healthy");
                _logger.LogInformation("Workload {WorkloadId} updated successfully to {Version}", workloadId, updateInfo.AvailableVersion);
            }
            else if (failedWorkloadId == null)
            {
                // One unhealthy workload is enough to trigger the health-check rollback block
                // below.
                allHealthy = false;
                results[workloadId].Success = false;
                results[workloadId].ErrorMessage = "Workload failed health check after batch update";

                if (activityLogs.TryGetValue(workloadId, out var unhealthyActivity) && unhealthyActivity != null)
                {
                    ActivityLogService?.CompleteActivity(unhealthyActivity.ActivityId, false, "Workload failed health check after batch update");
                }

                await LogUpdateStepAsync(workloadId, $"{workloadId} health check failed");
                _logger.LogWarning("Workload {WorkloadId} failed health check after batch update", workloadId);
            }
        }

        // Uses the same rule as the install-failure path: workloads in `newVersionExecuted` stay
        // on their new version. Every workload started in the start phase above was added to that
        // set.
        if (!allHealthy && failedWorkloadId == null)
        {
            var rollbackTargets = installedWorkloads
                .Where(t => !newVersionExecuted.Contains(t.WorkloadId))
                .ToList();
            var leftOnNewVersion = installedWorkloads
                .Select(t => t.WorkloadId)
                .Where(id => !rollbackTargets.Any(t => t.WorkloadId == id))
                .ToList();

            // Only left workloads that actually failed are marked, and their new version is
            // persisted. Healthy ones already had their version recorded above.
            foreach (var leftId in leftOnNewVersion.Where(id => results.TryGetValue(id, out var leftResult) && !leftResult.Success))
            {
                await LogRollbackSkippedAsync(leftId, results[leftId].NewVersion, results[leftId].ErrorMessage ?? "health check failed after batch update");
                await PersistLeftInstalledVersionAsync(leftId, results[leftId].NewVersion, cancellationToken);

                results[leftId].RollbackSkipped = true;
                results[leftId].CompletedAt = DateTime.UtcNow;
            }

            if (rollbackTargets.Count == 0)
            {
                _logger.LogError("Health check failures detected after batch update, but no workload can be rolled back safely — leaving all of them on their new versions");
                await LogUpdateStepAsync("*", "Batch update failed health checks — new versions left installed, automatic rollback was not safe");
            }
            else
            {
                await LogUpdateStepAsync("*", "Rolling back workloads due to health check failures...");
                _logger.LogWarning("Health check failures detected after batch update, rolling back {Count} of {Total} workloads",
                    rollbackTargets.Count, installedWorkloads.Count);

                // Stopping follows `stopOrder`, so dependents among the targets stop before their
                // dependencies; a stop error is logged and the loop continues.
                foreach (var stopId in stopOrder.Where(id => rollbackTargets.Any(t => t.WorkloadId == id)))
                {
                    try
                    {
                        await SupervisorService.StopWorkloadAsync(stopId, false);

                        var stopWorkload = _workloadRegistry.GetWorkload(stopId);
                        if (!string.IsNullOrEmpty(stopWorkload.ServiceName))
                        {
                            await WaitForServiceToStopAsync(stopWorkload.ServiceName, cancellationToken);
                        }
                        else
                        {
                            await WaitForProcessToStopAsync(stopId, cancellationToken);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error stopping {WorkloadId} during health-check rollback", stopId);
                    }
                }

                // Rollback again runs in reverse install order. Here the rollback result is
                // checked, and only a successful rollback rewrites the result and records the
                // version it went back to.
                foreach (var (rollbackId, previousPath) in rollbackTargets.AsEnumerable().Reverse())
                {
                    try
                    {
                        var rollbackWorkload = _workloadRegistry.GetWorkload(rollbackId);
                        var rollback = await _installationManager.RollbackAsync(rollbackId);

                        if (!string.IsNullOrEmpty(previousPath) && !string.IsNullOrEmpty(rollbackWorkload.ServiceName))
                        {
                            await ProcessManager.UpdateServiceBinaryPathAsync(rollbackWorkload.ServiceName, previousPath);
                        }

                        // A rolled-back workload no longer has its new version: its result fails
                        // and the state records the version it went back to.
                        if (rollback.Success)
                        {
                            results[rollbackId].Success = false;
                            results[rollbackId].ErrorMessage = "Rolled back due to health check failures after batch update";
                            results[rollbackId].CompletedAt = DateTime.UtcNow;
                            await _workloadRegistry.UpdateWorkloadStateAsync(rollbackId, s => s.Version = rollback.RolledBackToVersion, cancellationToken);
                        }

                        // RollingBack status is reported whether or not the rollback succeeded.
                        progress?.Report((rollbackId, UpdateStatus.RollingBack));
                        await _eventBroadcaster.BroadcastUpdateStatusChanged(rollbackId, UpdateStatus.RollingBack);
                        await _eventBroadcaster.BroadcastUpdateProgress(rollbackId, GetProgressPercentage(UpdateStatus.RollingBack));

                        _logger.LogInformation("Rolled back {WorkloadId} during health-check rollback", rollbackId);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Exception rolling back {WorkloadId} during health-check rollback", rollbackId);
                    }
                }

                await LogUpdateStepAsync("*", "Batch update failed — rolled back to previous versions where it was safe");
            }

            // Every workload in the order is restarted here, including disabled ones and those
            // left on their new version. Each one's final reported status comes from its result.
            foreach (var restartId in sortedWorkloads)
            {
                try
                {
                    await SupervisorService.StartWorkloadAsync(restartId);

                    var finalStatus = results.TryGetValue(restartId, out var restartResult) && restartResult.Success
                        ? UpdateStatus.Completed
                        : UpdateStatus.Failed;

                    progress?.Report((restartId, finalStatus));
                    await _eventBroadcaster.BroadcastUpdateStatusChanged(restartId, finalStatus);
                    await _eventBroadcaster.BroadcastUpdateProgress(restartId, GetProgressPercentage(finalStatus));
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error restarting {WorkloadId} after health-check rollback", restartId);
                }
            }
        }
        else if (failedWorkloadId != null)
        {
            await LogUpdateStepAsync("*", "Batch update failed");
        }
        else
        {
            await LogUpdateStepAsync("*", "Batch update complete");
        }
        }
        finally
        {
            // Restarts outside dependents collected during the stop phase. It runs even when an
            // exception escaped the try block.
            await RestartStoppedDependentsAsync(stoppedDependents);

            // Staged packages are only removed when everything succeeded, so a
            // retry does not have to download them again.
            var allSucceeded = results.Count > 0 && results.Values.All(r => r.Success);
            foreach (var stagedPackage in downloadedPackages.Values)
            {
                if (allSucceeded)
                {
                    // Deletion errors are swallowed; a package that could not be deleted is simply
                    // left in the staging directory.
                    try { File.Delete(stagedPackage); } catch { }
                    continue;
                }

                // The existence check only decides whether to log that the package is being kept;
                // kept packages are never deleted on this path.
                if (File.Exists(stagedPackage))
                {
                    _logger.LogInformation("Keeping staged package {Path} so a retry does not have to download it again", stagedPackage);
                }
            }
        }

        return results;
    }
}
