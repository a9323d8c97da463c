namespace DRADEREX.Eclipse.Models.Telemetry;

/// <summary>
/// A notable event (start, crash, restart, update) kept for the next status report.
/// </summary>
public class SignificantEvent
{
	public DateTime TimestampUtc { get; set; } = DateTime.UtcNow;
	public string EventType { get; set; } = "";
	public string? WorkloadId { get; set; }
	public string Message { get; set; } = "";
}

public class WorkloadResourceUsage
{
	public double CpuPercent { get; set; }
	public long MemoryMB { get; set; }
}
