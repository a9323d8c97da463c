namespace DRADEREX.Eclipse.Services;

/// <summary>
/// One workload event as the Supervisor recorded it: a status change, a health change or a
/// restart.
/// </summary>
public class WorkloadEvent
{
    /// <summary>
    /// When it happened, in UTC; its date names the day's file the event is kept in.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    public string WorkloadId { get; set; } = "";
    /// <summary>
    /// "StatusChanged", "HealthChanged" or "Restarted".
    /// </summary>
    public string EventType { get; set; } = "";
    public string Message { get; set; } = "";
}
