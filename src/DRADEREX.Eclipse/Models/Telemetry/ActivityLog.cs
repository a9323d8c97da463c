namespace DRADEREX.Eclipse.Models.Telemetry;

/// <summary>
/// Represents an activity log tracking an operation (install or update).
/// </summary>
public class ActivityLog
{
	/// <summary>Unique identifier for this activity</summary>
	public string ActivityId { get; set; } = Guid.NewGuid().ToString();

	/// <summary>Supervisor ID</summary>
	public string SupervisorId { get; set; } = "";

	/// <summary>Supervisor version</summary>
	public string SupervisorVersion { get; set; } = "";

	/// <summary>Classic license serial number</summary>
	public string ClassicSerialNumber { get; set; } = "";

	/// <summary>Eclipse Pro serial number</summary>
	public string? ProSerialNumber { get; set; }

	/// <summary>Type of activity</summary>
	public ActivityType Type { get; set; }

	/// <summary>Workload ID (for update activities)</summary>
	public string WorkloadId { get; set; } = "";

	/// <summary>Workload name (for update activities)</summary>
	public string WorkloadName { get; set; } = "";

	/// <summary>Current status</summary>
	public ActivityStatus Status { get; set; }

	/// <summary>When the activity started (UTC)</summary>
	public DateTime StartedAtUtc { get; set; } = DateTime.UtcNow;

	/// <summary>When the activity completed (UTC)</summary>
	public DateTime? CompletedAtUtc { get; set; }

	/// <summary>Starting version</summary>
	public string? FromVersion { get; set; }

	/// <summary>Target version</summary>
	public string? ToVersion { get; set; }

	/// <summary>Current phase or step being executed</summary>
	public string? CurrentPhase { get; set; }

	/// <summary>Error message if activity failed</summary>
	public string? ErrorMessage { get; set; }

	/// <summary>Detailed log entries for this activity</summary>
	public List<ActivityLogEntry> Entries { get; set; } = new();

	/// <summary>Timestamp of last update to this activity</summary>
	public DateTime LastUpdatedUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Individual entry in an activity log.
/// </summary>
public class ActivityLogEntry
{
	/// <summary>Timestamp of this entry (UTC)</summary>
	public DateTime TimestampUtc { get; set; } = DateTime.UtcNow;

	/// <summary>Log severity level</summary>
	public ActivityLogSeverity Severity { get; set; }

	/// <summary>Message text</summary>
	public string Message { get; set; } = "";

	/// <summary>Current phase when this entry was logged</summary>
	public string? Phase { get; set; }

	/// <summary>Optional key-value pairs for additional context</summary>
	public Dictionary<string, string>? Data { get; set; }
}
