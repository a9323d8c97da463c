using System.Diagnostics;
using DRADEREX.Eclipse.Models;
using DRADEREX.Eclipse.Models.Telemetry;

namespace DRADEREX.Eclipse.Updates;

public partial class WorkloadUpdateService : IWorkloadUpdateService
{
    /// <summary>
    /// Runs one add-on through check, download, install, component lookup and activation, reporting
    /// progress at each stage. It never throws for a failed step: errors and cancellation end up in
    /// the returned result with Success left false.
    /// </summary>
    public async Task<WorkloadUpdateResult> ProcessWorkloadFullAsync(
        WorkloadDefinition workload,
        IProgress<UpdateStatus>? progress = null,
        CancellationToken cancellationToken = default)
    {
        using var span = ActivityLog.Source.StartActivity(ActivityNames.MethodInvoke, ActivityKind.Consumer);

        var result = new WorkloadUpdateResult();
        result.WorkloadId = workload.WorkloadId;

        span?.AddTag("method.name", nameof(ProcessWorkloadFullAsync));
        span?.AddTag("workload.id", workload.WorkloadId);

        var downloadPath = $"{ApplicationConstants.Eclipse.DistPath}/downloads";

        Log.I?.LogInformation("Processing workload: {WorkloadId}", workload.WorkloadId);

        try
        {
            // Check for updates
            result.UpdateInfo = await CheckForUpdatesAsync(workload);

            // Stop early only when the add-on is both installed and current. An add-on that is
            // missing with no newer version still falls through so it can be downloaded and
            // installed.
            if (!result.UpdateInfo.HasUpdate && result.UpdateInfo.IsInstalled)
            {
                Log.I?.LogInformation("Workload already up to date: {WorkloadId}", workload.WorkloadId);
                result.Success = true;
                return result;
            }

            // Download if update available
            if (result.UpdateInfo.HasUpdate)
            {
                progress?.Report(UpdateStatus.Downloading(workload.WorkloadId));

                result.DownloadPath = await DownloadWorkloadAsync(
                    workload,
                    result.UpdateInfo.LatestVersion!,
                    p => progress?.Report(UpdateStatus.Downloading(workload.WorkloadId, p)),
                    cancellationToken);
            }
            else if (result.UpdateInfo.DownloadUrl != null)
            {
                // Workload is not installed. Download it.
                progress?.Report(UpdateStatus.Downloading(workload.WorkloadId));
                // The not-installed branch downloads LatestVersion as well, so the update check
                // must fill that field whenever it supplies a DownloadUrl.
                result.DownloadPath = await DownloadWorkloadAsync(
                    workload, 
                    result.UpdateInfo.LatestVersion!, 
                    p => progress?.Report(UpdateStatus.Downloading(workload.WorkloadId, p)), 
                    cancellationToken);
            }
            else
            {
                // Reached when the add-on is installed or has no update but no download source
                // exists. This counts as success, not failure.
                Log.I?.LogInformation("No MSI available to process. Workload already installed: {WorkloadId} ", workload.WorkloadId);
                result.Success = true;
                return result; 
            }

            // Install
            progress?.Report(UpdateStatus.Installing(workload.WorkloadId));

            result.InstallationResult = await InstallWorkloadAsync(result.DownloadPath);

            // Install failures return here without activation, and Success stays false from its
            // default.
            if (!result.InstallationResult.Success)
            {
                result.ErrorMessage = result.InstallationResult.ErrorMessage;
                progress?.Report(UpdateStatus.Failed(workload.WorkloadId, result.ErrorMessage!));
                return result;
            }

            // Get installed components
            result.InstalledComponentIds = GetInstalledComponentIds(workload);
            // The count is built into the message string instead of passed as a structured
            // argument, so logs show it only as text.
            Log.I?.LogInformation($"Components Installed: {result.InstalledComponentIds.Count}");  

            // Activate instances
            progress?.Report(UpdateStatus.Activating(workload.WorkloadId));

            result.ActivationResult = await ActivateWorkloadInstancesAsync(workload);

            // The overall outcome follows activation alone. A good install whose activation fails
            // still reports Success false, yet Completed is reported just below either way.
            result.Success = result.ActivationResult.Success;

            progress?.Report(UpdateStatus.Completed(workload.WorkloadId));

            Log.I?.LogInformation(
                "Successfully processed workload: {WorkloadId}, Instances: {Count}",
                workload.WorkloadId,
                result.ActivationResult.ActivatedInstances.Count);
        }
        catch (OperationCanceledException)
        {
            Log.I?.LogWarning("Workload processing canceled: {WorkloadId}", workload.WorkloadId);
            result.ErrorMessage = "Operation was canceled";
            progress?.Report(UpdateStatus.Failed(workload.WorkloadId, result.ErrorMessage));
        }
        catch (Exception e)
        {
            Log.I?.LogError(e, "Error processing workload: {WorkloadId}", workload.WorkloadId);
            result.Success = false;
            result.ErrorMessage = e.Message;
            span?.AddTag("error", e.Message);
            span?.AddTag("error.type", e.GetType().FullName);
            span?.AddTag("server.address", Environment.MachineName);
            progress?.Report(UpdateStatus.Failed(workload.WorkloadId, e.Message));
        }

        return result;
    }

    /// <summary>
    /// Re-activates the add-on in every tool instance without downloading or installing anything,
    /// for an add-on whose installed parts are present but not active.
    /// </summary>
    public async Task<ActivationResult> RemediateWorkloadAsync(
        WorkloadDefinition workload,
        IProgress<UpdateStatus>? progress = null,
        CancellationToken cancellationToken = default)
    {
        using var span = ActivityLog.Source.StartActivity(ActivityNames.MethodInvoke, ActivityKind.Consumer);
        span?.AddTag("method.name", nameof(RemediateWorkloadAsync));
        span?.AddTag("workload.id", workload.WorkloadId);

        var result = new ActivationResult();

        Log.I?.LogInformation("Remediating workload: {WorkloadId}", workload.WorkloadId);

        progress?.Report(UpdateStatus.Activating(workload.WorkloadId));

        result = await ActivateWorkloadInstancesAsync(workload);

        if (result.Success)
        {
            progress?.Report(UpdateStatus.Completed(workload.WorkloadId));
            Log.I?.LogInformation("Successfully remediated workload: {WorkloadId}, Instances: {Count}", 
                workload.WorkloadId, result.ActivatedInstances.Count);
        }
        else
        {
            // Assumes activation sets ErrorMessage whenever it reports failure. Rollback below
            // falls back to a fixed text instead.
            progress?.Report(UpdateStatus.Failed(workload.WorkloadId, result.ErrorMessage!));
            Log.I?.LogError("Failed to remediate workload: {WorkloadId}, Error: {Error}", 
                workload.WorkloadId, result.ErrorMessage);
        }

        return result;
    }

    /// <summary>
    /// Restores the backup file named in the metadata. The add-on definition is used only for
    /// logging and progress.
    /// </summary>
    public async Task<RollbackResult> RollbackWorkloadAsync(
        WorkloadDefinition workload,
        BackupMetadata backupMetadata,
        IProgress<UpdateStatus>? progress = null,
        CancellationToken cancellationToken = default)
    {
        using var span = ActivityLog.Source.StartActivity(ActivityNames.MethodInvoke, ActivityKind.Consumer);
        span?.AddTag("method.name", nameof(RollbackWorkloadAsync));
        span?.AddTag("workload.id", workload.WorkloadId);
        span?.AddTag("backup.version", backupMetadata.Version);

        var result = new RollbackResult();

        Log.I?.LogInformation(
            "Rolling back workload: {WorkloadId} to version {Version}",
            workload.WorkloadId,
            backupMetadata.Version);

        progress?.Report(UpdateStatus.RollingBack(workload.WorkloadId));

        result = await RestoreBackupAsync(backupMetadata.FilePath);

        if (result.Success)
        {
            progress?.Report(UpdateStatus.Completed(workload.WorkloadId));
            Log.I?.LogInformation(
                "Successfully rolled back workload: {WorkloadId} in {Duration}",
                workload.WorkloadId,
                result.Duration);
        }
        else
        {
            progress?.Report(UpdateStatus.Failed(workload.WorkloadId, result.ErrorMessage ?? "Rollback failed"));
            Log.I?.LogError(
                "Failed to rollback workload: {WorkloadId}, Error: {Error}",
                workload.WorkloadId,
                result.ErrorMessage);
        }

        return result;
    }

    /// <summary>
    /// Processes the configured add-ons one after another, never in parallel, keyed by WorkloadId.
    /// A duplicate id keeps only the last result.
    /// </summary>
    public async Task<Dictionary<string, WorkloadUpdateResult>> ProcessAllWorkloadsAsync(
        IProgress<UpdateStatus>? progress = null,
        CancellationToken cancellationToken = default)
    {
        using var span = ActivityLog.Source.StartActivity(ActivityNames.MethodInvoke, ActivityKind.Consumer);
        span?.AddTag("method.name", nameof(ProcessAllWorkloadsAsync));

        var results = new Dictionary<string, WorkloadUpdateResult>();
        var workloads = ApplicationConstants.Eclipse.WorkloadDefinitions;

        Log.I?.LogInformation("Processing all workloads: {Count} workloads", workloads.Count);

        foreach (var workload in workloads)
        {
            // Checked between add-ons because ProcessWorkloadFullAsync turns cancellation into a
            // failed result instead of throwing. Without this the loop would keep starting later
            // add-ons after a cancel.
            cancellationToken.ThrowIfCancellationRequested();

            // A child span per add-on, so each one's processing time and tags show up separately
            // under the parent trace.
            using var workloadSpan = ActivityLog.Source.StartActivity($"Process {workload.WorkloadId}", ActivityKind.Consumer);
            workloadSpan?.AddTag("workload.id", workload.WorkloadId);

            var result = await ProcessWorkloadFullAsync(workload, progress, cancellationToken);
            results[workload.WorkloadId] = result;
        }

        return results;
    }
}
