namespace DRADEREX.Eclipse.Models;

/// <summary>
/// One workload the Supervisor knows: what it runs, how it is updated, watched and restarted.
/// </summary>
public class WorkloadDefinition
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public WorkloadType Type { get; set; }
    public WorkloadUpdateMode UpdateMode { get; set; }
    public bool Enabled { get; set; } = true;
    public PackageSourceConfig? PackageSource { get; set; }

    /// <summary>
    /// Executable of a Hosted workload, relative to its current version folder or absolute.
    /// </summary>
    public string ExecutablePath { get; set; } = "";
    public string? Arguments { get; set; }
    public string? WorkingDirectory { get; set; }

    /// <summary>
    /// Set when the workload runs as a Windows service.
    /// </summary>
    public string? ServiceName { get; set; }

    /// <summary>
    /// Install folder outside the versioned layout, for workloads installed in place.
    /// </summary>
    public string? FixedInstallPath { get; set; }

    /// <summary>
    /// Executable of a workload installed elsewhere; read before ExecutablePath when set.
    /// </summary>
    public string? ExternalPath { get; set; }

    public List<string> DependsOn { get; set; } = new();
    public HealthStatus MinimumDependencyHealth { get; set; } = HealthStatus.Healthy;
    public bool IgnoreDependencies { get; set; }

    public HealthCheckConfig? HealthCheck { get; set; }
    public int HealthCheckFailureThreshold { get; set; } = 3;
    public bool RestartOnHealthCheckFailure { get; set; } = true;
    public bool EnableAutoRestart { get; set; } = true;

    public VersionDetectionConfig? VersionDetection { get; set; }
}
