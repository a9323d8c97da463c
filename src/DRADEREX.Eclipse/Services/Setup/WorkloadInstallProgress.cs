/*
 * Progress records and final per-workload results that the setup installation service sends to the
 * wizard; ProgressPercentage runs from 0 to 100.
 */
namespace DRADEREX.Eclipse.Services.Setup;

public class WorkloadInstallProgress
{
    public string WorkloadId { get; set; } = string.Empty;
    public WorkloadInstallPhase Phase { get; set; }
    public int ProgressPercentage { get; set; }
    public string StatusMessage { get; set; } = string.Empty;
}

public class WorkloadInstallResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public string? InstalledVersion { get; set; }
    public string? InstallationPath { get; set; }
}
