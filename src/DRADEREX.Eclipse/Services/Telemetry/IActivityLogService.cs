using DRADEREX.Eclipse.Models.Telemetry;

namespace DRADEREX.Eclipse.Services.Telemetry;

/// <summary>
/// Interface for activity log tracking service
/// </summary>
public interface IActivityLogService
{
    /// <summary>
    /// Start a new activity log (returns the activity log)
    /// </summary>
    ActivityLog StartActivity(ActivityType type, string workloadId, string workloadName, string? fromVersion, string? toVersion);

    /// <summary>
    /// Add a log entry to an activity
    /// </summary>
    void Log(string activityId, ActivityLogSeverity severity, string message, string? phase = null, Dictionary<string, string>? data = null);

    /// <summary>
    /// Mark an activity as complete
    /// </summary>
    void CompleteActivity(string activityId, bool success, string? errorMessage = null);
}
