namespace DRADEREX.Eclipse.Models;

/// <summary>
/// Hosted: a process the Supervisor runs and updates. Managed: a Windows service the Supervisor
/// installs, updates and controls. Monitor: installed elsewhere and only observed.
/// </summary>
public enum WorkloadUpdateMode
{
    Hosted,
    Managed,
    Monitor
}
