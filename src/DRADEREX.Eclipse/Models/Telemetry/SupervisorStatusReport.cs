/*
 * Shapes a supervisor status report that nests system metrics, a list of workload entries with
 * health, restart and dependency details, recent events, and optional recovery-pause and backup
 * summaries. The lists and System start as empty objects rather than null, so a report built
 * without data still has them; RecoveryPause and Backup stay null until set.
 */
namespace DRADEREX.Eclipse.Models.Telemetry;

public class SupervisorStatusReport
{
	public string SupervisorId { get; set; } = "";
	public string ClassicSerialNumber { get; set; } = "";
	public string ProSerialNumber { get; set; } = "";
	/// <summary>
	/// Defaults to DateTime.UtcNow at construction, so an unset timestamp records when the object
	/// was created, not when it was sent.
	/// </summary>
	public DateTime ReportTimestamp { get; set; } = DateTime.UtcNow;
	public string? ServerId { get; set; }
	public string? RavenDatabase { get; set; }
	public SystemMetrics System { get; set; } = new();
	public SupervisorHealthStatus OverallHealth { get; set; }
	public List<WorkloadStatusReport> Workloads { get; set; } = new();
	public List<SignificantEvent> RecentEvents { get; set; } = new();
	public RecoveryPauseStatus? RecoveryPause { get; set; }
	public BackupStatusSummary? Backup { get; set; }
}

public class BackupStatusSummary
{
	public DateTime? LastRavenBackup { get; set; }
	public DateTime? LastRavenIncremental { get; set; }
	public DateTime? LastClassicBackup { get; set; }
	public DateTime? LastCloudUpload { get; set; }
	public int PendingUploads { get; set; }
	public string? LastError { get; set; }
	/// <summary>
	/// A free string starting as "Unknown" rather than an enum.
	/// </summary>
	public string Health { get; set; } = "Unknown";
	public bool Enabled { get; set; }
	public string? FullSchedule { get; set; }
	public string? IncrementalSchedule { get; set; }
	public string? CloudStorageMode { get; set; }
	/// <summary>
	/// Backup sizes are nullable, while the uploaded total below is a plain long that starts at
	/// zero.
	/// </summary>
	public long? RavenBackupSizeBytes { get; set; }
	public long? ClassicBackupSizeBytes { get; set; }
	public long CloudTotalUploadedBytes { get; set; }
}

public class SystemMetrics
{
	public DateTime StartTime { get; set; }
	/// <summary>
	/// Set apart from StartTime; nothing here keeps the two consistent.
	/// </summary>
	public TimeSpan Uptime { get; set; }
	public int ProcessorCount { get; set; }
	/// <summary>
	/// Memory and disk figures are whole megabytes, while CPU usage is a double percentage.
	/// </summary>
	public long TotalMemoryMB { get; set; }
	public long UsedMemoryMB { get; set; }
	public double CpuUsagePercent { get; set; }
	public long DiskSpaceAvailableMB { get; set; }
	public long DiskSpaceUsedMB { get; set; }
	public string SupervisorVersion { get; set; } = "";
	public string OSDescription { get; set; } = "";
}

public class WorkloadStatusReport
{
	public string WorkloadId { get; set; } = "";
	public string Name { get; set; } = "";
	public WorkloadType Type { get; set; }
	public WorkloadUpdateMode UpdateMode { get; set; }
	public WorkloadStatus Status { get; set; }
	public string? Version { get; set; }
	public DateTime? StartTime { get; set; }
	public TimeSpan? Uptime { get; set; }
	public int? ProcessId { get; set; }
	public DateTime? ProcessStartTime { get; set; }
	public HealthCheckReport? HealthCheck { get; set; }
	/// <summary>
	/// Starts as an empty object, so its counts read zero rather than null when no restarts are
	/// recorded.
	/// </summary>
	public RestartInfo RestartInfo { get; set; } = new();
	public List<DependencyStatus> Dependencies { get; set; } = new();
	public WorkloadResourceUsage? ResourceUsage { get; set; }
	public string? LastError { get; set; }
}

public class HealthCheckReport
{
	public bool IsHealthy { get; set; }
	public DateTime LastCheckTime { get; set; }
	public long ResponseTimeMs { get; set; }
	public int ConsecutiveFailures { get; set; }
	public string? LastFailureReason { get; set; }
	/// <summary>
	/// Starts as "Unknown"; IsRecoverable below is a nullable bool, so an absent value differs from
	/// false.
	/// </summary>
	public string HealthStatus { get; set; } = "Unknown";
	public bool? IsRecoverable { get; set; }
	public string? FailureReason { get; set; }
	public string? FailedDependency { get; set; }
}

public class RestartInfo
{
	public int RestartCount { get; set; }
	public DateTime? LastRestartTime { get; set; }
	public string? LastRestartReason { get; set; }
	/// <summary>
	/// Hourly and daily counts are stored beside the total; nothing here keeps the hourly count at
	/// or below the daily one.
	/// </summary>
	public int RestartsInLastHour { get; set; }
	public int RestartsInLastDay { get; set; }
}

public class DependencyStatus
{
	public string DependencyId { get; set; } = "";
	public bool IsSatisfied { get; set; }
	public WorkloadStatus Status { get; set; }
}

public class RecoveryPauseStatus
{
	public bool IsPaused { get; set; }
	public DateTime? PausedUntil { get; set; }
	public string? Reason { get; set; }
	public int RestartsSkipped { get; set; }
	/// <summary>
	/// Defaults to "Local" when no other source is set.
	/// </summary>
	public string Source { get; set; } = "Local";
	public DateTime? SetAt { get; set; }
}
