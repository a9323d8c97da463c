using System.Diagnostics;
using DRADEREX.Eclipse.Models;

namespace DRADEREX.Eclipse.Services.Telemetry;

/// <summary>
/// Interface for telemetry tracking service
/// </summary>
public interface ITelemetryService
{
    /// <summary>
    /// Track workload start
    /// </summary>
    Activity? TrackWorkloadStart(string workloadId, string initiatedBy = "system");
    
    /// <summary>
    /// Track workload stop
    /// </summary>
    Activity? TrackWorkloadStop(string workloadId, string initiatedBy = "system", string reason = "requested");
    
    /// <summary>
    /// Track health status change
    /// </summary>
    Activity? TrackHealthStatusChange(string workloadId, HealthStatus previousStatus, HealthStatus newStatus);
    
    /// <summary>
    /// Track workload restart
    /// </summary>
    Activity? TrackWorkloadRestart(string workloadId, int restartCount, string reason = "health_check_failed");
    
    /// <summary>
    /// Track a process crash detected
    /// </summary>
    Activity? TrackProcessCrash(string workloadId, int exitCode, string? errorMessage = null);

    /// <summary>
    /// Track update start
    /// </summary>
    Activity? TrackUpdateStart(string workloadId, string currentVersion, string targetVersion, string channel);
    
    /// <summary>
    /// Track update progress
    /// </summary>
    void TrackUpdateProgress(Activity? activity, string workloadId, string phase, int percentComplete);
    
    /// <summary>
    /// Track update completion
    /// </summary>
    void TrackUpdateComplete(Activity? activity, string workloadId, bool success, string? errorMessage = null);
    
    /// <summary>
    /// Track an error
    /// </summary>
    Activity? TrackError(string errorType, string message, string? workloadId = null, Exception? exception = null);

    /// <summary>
    /// Track health check failure
    /// </summary>
    Activity? TrackHealthCheckFailed(string workloadId, string healthCheckType, string errorMessage);

    /// <summary>
    /// Set common tags on activity
    /// </summary>
    void SetCommonTags(Activity? activity, string? workloadId = null);
    
    /// <summary>
    /// Record an exception in the current activity
    /// </summary>
    void RecordException(Activity? activity, Exception exception);

    /// <summary>
    /// Track when workload restart is skipped (e.g., license check failed)
    /// </summary>
    Activity? TrackWorkloadRestartSkipped(string workloadId, string reason, string? details = null);

    /// <summary>
    /// Track health check results - healthy or unhealthy with response time
    /// </summary>
    Activity? TrackHealthCheckResult(string workloadId, string healthCheckType, bool isHealthy, long responseTimeMs, string? healthStatus = null, string? errorMessage = null);
}
