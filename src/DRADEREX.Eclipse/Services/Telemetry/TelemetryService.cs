/*
 * Opens tracing activities for workload lifecycle, health, update and error events, each on the
 * ActivitySource for its kind, and also feeds health-check outcomes into SupervisorMetrics. Every
 * Track method goes through Start, which adds the service name, the workload id when given, and
 * the method's own key/value pairs. The caller owns the returned activity and ends it. An update
 * spans three calls: TrackUpdateStart opens the activity, TrackUpdateProgress adds events to it
 * and TrackUpdateComplete sets its outcome.
 */
using System.Diagnostics;
using DRADEREX.Eclipse.Models;

namespace DRADEREX.Eclipse.Services.Telemetry;

/// <summary>
/// Starts activities on the <see cref="TelemetryActivitySource"/> sources and records health
/// checks in <see cref="SupervisorMetrics"/>. An activity is null while nothing listens to its
/// source.
/// </summary>
public class TelemetryService : ITelemetryService
{
    public TelemetryService(IWorkloadRegistry workloadRegistry)
    {
        // The static SupervisorMetrics is given the workload registry once for each constructed
        // instance.
        SupervisorMetrics.Initialize(workloadRegistry);
    }

    public Activity? TrackWorkloadStart(string workloadId, string initiatedBy = "system") =>
        Start(TelemetryActivitySource.WorkloadOperations, "workload.start", workloadId, ("initiated_by", initiatedBy));

    public Activity? TrackWorkloadStop(string workloadId, string initiatedBy = "system", string reason = "requested") =>
        Start(TelemetryActivitySource.WorkloadOperations, "workload.stop", workloadId, ("initiated_by", initiatedBy), ("reason", reason));

    public Activity? TrackHealthStatusChange(string workloadId, HealthStatus previousStatus, HealthStatus newStatus) =>
        Start(TelemetryActivitySource.HealthOperations, "health.status_change", workloadId,
            ("health.previous", previousStatus.ToString()), ("health.current", newStatus.ToString()));

    public Activity? TrackWorkloadRestart(string workloadId, int restartCount, string reason = "health_check_failed") =>
        Start(TelemetryActivitySource.WorkloadOperations, "workload.restart", workloadId, ("restart.count", restartCount), ("reason", reason));

    /// <summary>
    /// Crashes go to the error-tracking source rather than workload operations. When errorMessage
    /// is null, SetTag with a null value adds no error.message tag, so the activity carries only
    /// exit_code besides the common tags.
    /// </summary>
    public Activity? TrackProcessCrash(string workloadId, int exitCode, string? errorMessage = null) =>
        Start(TelemetryActivitySource.ErrorTracking, "workload.crash", workloadId, ("exit_code", exitCode), ("error.message", errorMessage));

    public Activity? TrackUpdateStart(string workloadId, string currentVersion, string targetVersion, string channel) =>
        Start(TelemetryActivitySource.UpdateOperations, "workload.update", workloadId,
            ("update.current_version", currentVersion), ("update.target_version", targetVersion), ("update.channel", channel));

    public void TrackUpdateProgress(Activity? activity, string workloadId, string phase, int percentComplete) =>
        activity.AddProgressEvent(phase, percentComplete);

    public void TrackUpdateComplete(Activity? activity, string workloadId, bool success, string? errorMessage = null)
    {
        activity?.SetTag("update.success", success);
        // With ActivityStatusCode.Ok the description is dropped, so errorMessage stays on the
        // activity only when success is false.
        activity?.SetStatus(success ? ActivityStatusCode.Ok : ActivityStatusCode.Error, errorMessage);
    }

    public Activity? TrackError(string errorType, string message, string? workloadId = null, Exception? exception = null)
    {
        var activity = Start(TelemetryActivitySource.ErrorTracking, "error", workloadId, ("error.type", errorType), ("error.message", message));
        if (exception != null) activity.RecordException(exception);
        return activity;
    }

    public Activity? TrackHealthCheckFailed(string workloadId, string healthCheckType, string errorMessage)
    {
        // A failed check is counted in the metrics as unhealthy with a response time of 0 ms. This
        // happens before any activity starts, so the metric is recorded even when nothing listens.
        SupervisorMetrics.RecordHealthCheck(workloadId, false, 0, healthCheckType);
        return Start(TelemetryActivitySource.HealthOperations, "health.check_failed", workloadId,
            ("health.check_type", healthCheckType), ("error.message", errorMessage));
    }

    public void SetCommonTags(Activity? activity, string? workloadId = null)
    {
        activity?.SetTag("service.name", TelemetryActivitySource.ServiceName);
        // workload.id is left off for calls with no workload, such as TrackError without a
        // workloadId.
        if (workloadId != null) activity?.SetTag("workload.id", workloadId);
    }

    public void RecordException(Activity? activity, Exception exception) => activity.RecordException(exception);

    public Activity? TrackWorkloadRestartSkipped(string workloadId, string reason, string? details = null) =>
        Start(TelemetryActivitySource.WorkloadOperations, "workload.restart_skipped", workloadId, ("reason", reason), ("details", details));

    public Activity? TrackHealthCheckResult(string workloadId, string healthCheckType, bool isHealthy, long responseTimeMs, string? healthStatus = null, string? errorMessage = null)
    {
        // Metrics are recorded first, whether or not the activity below is sampled; a null
        // healthStatus or errorMessage adds no tag.
        SupervisorMetrics.RecordHealthCheck(workloadId, isHealthy, responseTimeMs, healthCheckType);
        return Start(TelemetryActivitySource.HealthOperations, "health.check", workloadId,
            ("health.check_type", healthCheckType), ("health.healthy", isHealthy), ("health.response_time_ms", responseTimeMs),
            ("health.status", healthStatus), ("error.message", errorMessage));
    }

    private Activity? Start(ActivitySource source, string name, string? workloadId, params (string Key, object? Value)[] tags)
    {
        var activity = source.StartActivity(name);
        // Common tags go on before the caller's pairs, so a later pair with the same key replaces
        // them.
        SetCommonTags(activity, workloadId);
        foreach (var (key, value) in tags)
        {
            // SetTag with a null value removes a tag rather than setting it, which keeps optional
            // arguments off the activity; for example TrackWorkloadRestartSkipped(id, "disabled")
            // yields reason=disabled and no details tag.
            activity?.SetTag(key, value);
        }

        return activity;
    }
}
