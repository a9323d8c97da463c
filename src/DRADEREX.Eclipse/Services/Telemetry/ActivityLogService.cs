/*
 * Records update and install activities as lists of log entries, keeps each open activity in
 * memory, and rewrites its whole JSON file after every start, entry and completion. Completing an
 * activity drops it from memory, so later calls for that id are ignored and its file holds the
 * final state. A per-activity lock keeps entry changes and serialization from overlapping.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using DRADEREX.Eclipse.Configuration;
using DRADEREX.Eclipse.Models.Telemetry;
using Microsoft.Extensions.Options;

namespace DRADEREX.Eclipse.Services.Telemetry;

/// <summary>
/// Keeps each activity in memory and writes it, after every change, to
/// activities/&lt;activityId&gt;.json in the state directory.
/// </summary>
public class ActivityLogService : IActivityLogService
{
    /// <summary>
    /// Enums are written by name and the output is indented, so the files are readable by hand.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

    private readonly ILogger<ActivityLogService> _logger;
    private readonly string _directory;
    /// <summary>
    /// Holds open activities only; CompleteActivity removes them.
    /// </summary>
    private readonly ConcurrentDictionary<string, ActivityLog> _activities = new();

    public ActivityLogService(ILogger<ActivityLogService> logger, IOptions<SupervisorConfiguration> configuration)
    {
        _logger = logger;
        _directory = Path.Combine(configuration.Value.StateDirectory, "activities");
    }

    /// <summary>
    /// The new activity is InProgress and written to disk before it is returned; SupervisorVersion
    /// is empty when the assembly has no version.
    /// </summary>
    public ActivityLog StartActivity(ActivityType type, string workloadId, string workloadName, string? fromVersion, string? toVersion)
    {
        var activity = new ActivityLog
        {
            Type = type,
            WorkloadId = workloadId,
            WorkloadName = workloadName,
            Status = ActivityStatus.InProgress,
            FromVersion = fromVersion,
            ToVersion = toVersion,
            SupervisorVersion = typeof(ActivityLogService).Assembly.GetName().Version?.ToString() ?? ""
        };
        _activities[activity.ActivityId] = activity;
        Save(activity);
        return activity;
    }

    public void Log(string activityId, ActivityLogSeverity severity, string message, string? phase = null, Dictionary<string, string>? data = null)
    {
        // A null, unknown or already completed id is ignored without error and without writing
        // anything.
        if (activityId == null || !_activities.TryGetValue(activityId, out var activity)) return;
        lock (activity)
        {
            activity.Entries.Add(new ActivityLogEntry { Severity = severity, Message = message, Phase = phase, Data = data });
            // A null phase keeps the current phase, so entries logged without a phase don't clear
            // it.
            activity.CurrentPhase = phase ?? activity.CurrentPhase;
            activity.LastUpdatedUtc = DateTime.UtcNow;
        }

        Save(activity);
    }

    public void CompleteActivity(string activityId, bool success, string? errorMessage = null)
    {
        // TryRemove makes completion happen once: a second call for the same id finds nothing and
        // returns.
        if (activityId == null || !_activities.TryRemove(activityId, out var activity)) return;
        lock (activity)
        {
            activity.Status = success ? ActivityStatus.Completed : ActivityStatus.Failed;
            activity.ErrorMessage = errorMessage;
            // Both timestamps get the same value, so the last update equals the completion time.
            activity.CompletedAtUtc = activity.LastUpdatedUtc = DateTime.UtcNow;
        }

        Save(activity);
    }

    /// <summary>
    /// Write failures that surface as IOException are logged and swallowed; the in-memory activity
    /// stays as it is.
    /// </summary>
    private void Save(ActivityLog activity)
    {
        try
        {
            Directory.CreateDirectory(_directory);
            string json;
            // Serializing under the same lock as Log keeps Entries from changing while it is being
            // written out; the file write happens outside the lock.
            lock (activity)
            {
                json = JsonSerializer.Serialize(activity, JsonOptions);
            }

            File.WriteAllText(Path.Combine(_directory, activity.ActivityId + ".json"), json);
        }
        catch (IOException ex)
        {
            _logger.LogWarning(ex, "Failed to write activity {ActivityId}", activity.ActivityId);
        }
    }
}
