/*
 * Holds settings for checking a workload's health, with defaults of a 10-second interval and
 * timeout, three failures, and a 60-second startup grace period.
 */
namespace DRADEREX.Eclipse.Models;

public class HealthCheckConfig
{
    public HealthCheckType Type { get; set; } = HealthCheckType.None;
    public string? HttpEndpoint { get; set; }
    public int? TcpPort { get; set; }
    public int IntervalSeconds { get; set; } = 10;
    public int FailureThreshold { get; set; } = 3;
    public int TimeoutSeconds { get; set; } = 10;
    public int StartupGracePeriodSeconds { get; set; } = 60;
    public bool TreatTimeoutAsCriticalFailure { get; set; }
    public string? ProcessName { get; set; }
}
