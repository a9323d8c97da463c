namespace DRADEREX.Eclipse.Models;

/// <summary>
/// How a workload's health is probed; None performs no check.
/// </summary>
public enum HealthCheckType
{
    None,
    Http,
    Tcp,
    Process
}
