/*
 * Plain data types for the setup flow. SetupStatus is what the setup page reads, SetupState
 * carries the license, workloads, installation type and free-form metadata through setup, and
 * WorkloadConfiguration holds one workload's settings.
 */
using DRADEREX.Eclipse.Models.Licensing;

namespace DRADEREX.Eclipse.Services.Setup;

/// <summary>
/// Represents the setup status for the setup flow page
/// </summary>
public class SetupStatus
{
    public bool IsComplete { get; set; }
    public SetupStep CurrentStep { get; set; }
    public DateTime? CompletedAt { get; set; }
    public bool HasExistingClassic { get; set; }
    public bool HasExistingPro { get; set; }
}

/// <summary>
/// Represents the state of the setup process
/// </summary>
public class SetupState
{
    public bool IsComplete { get; set; }
    public DateTime? CompletedAt { get; set; }
    public LicenseInfo? License { get; set; }
    /// <summary>
    /// Collections start empty, not null, so callers can add to them without a check.
    /// </summary>
    public List<WorkloadConfiguration> Workloads { get; set; } = [];
    public InstallationType Type { get; set; }
    public SetupStep CurrentStep { get; set; }
    public Dictionary<string, object> Metadata { get; set; } = [];
}

/// <summary>
/// Configuration for a specific workload during setup
/// </summary>
public class WorkloadConfiguration
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int Port { get; set; }
    /// <summary>
    /// A workload counts as enabled unless it is switched off.
    /// </summary>
    public bool Enabled { get; set; } = true;
    public Models.WorkloadUpdateMode UpdateMode { get; set; }
    public string? ExternalPath { get; set; }
}
