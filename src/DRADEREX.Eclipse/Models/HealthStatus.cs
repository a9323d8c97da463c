namespace DRADEREX.Eclipse.Models;

/// <summary>
/// Health of a workload from its last check; NotMonitored when it has no health check.
/// </summary>
public enum HealthStatus
{
    Unknown,
    Healthy,
    Degraded,
    Unhealthy,
    NotMonitored
}
