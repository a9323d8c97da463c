/*
 * Holds a snapshot of process and host details in settable properties with no logic of its own, so
 * whatever code fills it decides each value.
 */
namespace DRADEREX.Eclipse.Services;

public class SystemInfo
{
    public DateTime StartTime { get; set; }
    public TimeSpan Uptime { get; set; }
    /// <summary>
    /// The string properties start empty rather than null, so readers get an empty string until a
    /// value is assigned.
    /// </summary>
    public string SupervisorVersion { get; set; } = "";
    public string OSDescription { get; set; } = "";
    public string RuntimeVersion { get; set; } = "";
    public string MachineName { get; set; } = "";
    public string StateDirectory { get; set; } = "";
    public int ProcessorCount { get; set; }
    public long TotalMemoryMB { get; set; }
    public long AvailableMemoryMB { get; set; }
    public double CpuUsagePercent { get; set; }
    public long StateDirSizeMB { get; set; }
    public long LogDirSizeMB { get; set; }
}
