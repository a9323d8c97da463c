using System.Diagnostics;

namespace DRADEREX.Eclipse.Services.Telemetry;

/// <summary>
/// Extension methods for Activity to simplify common tracing operations.
/// </summary>
public static class ActivityExtensions
{
    /// <summary>
    /// Records an exception in the activity with full details.
    /// </summary>
    public static Activity? RecordException(this Activity? activity, Exception exception)
    {
        // A null activity passes through unchanged, so callers can chain on a possibly null
        // activity without checks.
        if (activity == null) return activity;

        // Tag names follow the OpenTelemetry exception conventions. StackTrace is null for an
        // exception that was never thrown.
        var tags = new ActivityTagsCollection
        {
            { "exception.type", exception.GetType().FullName },
            { "exception.message", exception.Message },
            { "exception.stacktrace", exception.StackTrace }
        };

        activity.AddEvent(new ActivityEvent("exception", DateTimeOffset.UtcNow, tags));
        // Marks the whole activity as failed, not just the event, with the message as the status
        // description.
        activity.SetStatus(ActivityStatusCode.Error, exception.Message);

        return activity;
    }

    /// <summary>
    /// Adds a progress event to the activity.
    /// </summary>
    public static Activity? AddProgressEvent(this Activity? activity, string phase, int percentComplete, string? message = null)
    {
        if (activity == null) return activity;

        var tags = new ActivityTagsCollection
        {
            { "progress.phase", phase },
            { "progress.percent", percentComplete }
        };

        // A null or empty message adds no tag, rather than an empty one.
        if (!string.IsNullOrEmpty(message))
        {
            tags.Add("progress.message", message);
        }

        activity.AddEvent(new ActivityEvent("progress", DateTimeOffset.UtcNow, tags));
        return activity;
    }

    /// <summary>
    /// Sets workload-related tags on the activity.
    /// </summary>
    public static Activity? SetWorkloadTags(this Activity? activity, string? workloadId, string? workloadType = null)
    {
        if (activity == null) return activity;

        // Set even when workloadId is null. A null value removes any tag of that name already on
        // the activity.
        activity.SetTag("workload.id", workloadId);
        if (!string.IsNullOrEmpty(workloadType))
        {
            activity.SetTag("workload.type", workloadType);
        }

        return activity;
    }

    /// <summary>
    /// Stops and disposes the activity safely.
    /// </summary>
    public static void SafeDispose(this Activity? activity)
    {
        // Dispose also stops the activity if it is still running. A null activity is ignored.
        activity?.Dispose();
    }
}
