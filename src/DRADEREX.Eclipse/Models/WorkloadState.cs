namespace DRADEREX.Eclipse.Models;

public class WorkloadState
{
    public string WorkloadId { get; set; } = "";
    public WorkloadStatus Status { get; set; }
    public int? ProcessId { get; set; }
    public DateTime? StartTime { get; set; }
    public DateTime? StopTime { get; set; }
    public int RestartAttempts { get; set; }
    /// <summary>
    /// Start of the period that RestartAttempts is counted over; null when no window is open.
    /// </summary>
    public DateTime? RestartWindowStart { get; set; }
    public string? LastError { get; set; }
    public int? LastExitCode { get; set; }
    public string? Version { get; set; }
    /// <summary>
    /// Version read from a workload the Supervisor does not host, and when it was last read.
    /// </summary>
    public string? DetectedVersion { get; set; }
    public DateTime? VersionDetectionLastChecked { get; set; }
    public DateTime? LastUpdateCheck { get; set; }
    public DateTimeOffset? LastUpdate { get; set; }
    public DateTimeOffset? UpdatedAt { get; set; }
    /// <summary>
    /// Set when an update is held back until this version; cleared by a successful update.
    /// </summary>
    public string? ReservedUntilVersion { get; set; }
    public bool IgnoreDependencies { get; set; }

    /// <summary>
    /// Kept only so stored state that still carries this value can be read; nothing here reads it.
    /// </summary>
    [Obsolete("Per-workload channel removed. Use SupervisorConfiguration.DefaultChannel instead.")]
    public string UpdateChannel { get; set; } = "stable";

    /// <summary>
    /// Starts as a non-null result with HealthStatus "Unknown" and IsHealthy false, so readers need
    /// no null check.
    /// </summary>
    public HealthCheckResult LastHealthCheck { get; set; } = new();
    public int ConsecutiveHealthCheckFailures { get; set; }
}

public class HealthCheckResult
{
    public bool IsHealthy { get; set; }
    public string? ErrorMessage { get; set; }
    public long ResponseTimeMs { get; set; }
    /// <summary>
    /// Set when the object is created, so a new result already has a UTC time.
    /// </summary>
    public DateTime CheckTime { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// The default is "Unknown", not null, so an unchecked result still reports a status string.
    /// </summary>
    public string? HealthStatus { get; set; } = "Unknown";
    public bool? IsRecoverable { get; set; }
    public string? FailureReason { get; set; }
    public string? FailedDependency { get; set; }
}
