/*
 * Records of classic update, backup and restart work waiting to be processed. Each carries an
 * optional ActivityId with the WorkloadId and InstallPath it applies to. An update also keeps its
 * version, its local package path and the URL it came from.
 */
namespace DRADEREX.Eclipse.Models;

/// <summary>
/// A downloaded classic update package waiting to be applied.
/// </summary>
public class PendingClassicUpdate
{
    public string? ActivityId { get; set; }
    public string Version { get; set; } = "";
    public string PackagePath { get; set; } = "";
    public string InstallPath { get; set; } = "";
    public string PackageUrl { get; set; } = "";
    public string WorkloadId { get; set; } = "";
}

/// <summary>
/// A classic backup waiting to be processed.
/// </summary>
public class PendingClassicBackup
{
    public string? ActivityId { get; set; }
    public string InstallPath { get; set; } = "";
    public string WorkloadId { get; set; } = "";
}

public class PendingClassicRestart
{
    public string? ActivityId { get; set; }
    public string InstallPath { get; set; } = "";
    public string WorkloadId { get; set; } = "";
}
