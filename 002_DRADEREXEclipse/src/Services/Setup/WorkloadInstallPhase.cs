namespace DRADEREX.Eclipse.Services.Setup;

/// <summary>
/// Installation phases for a workload
/// </summary>
public enum WorkloadInstallPhase
{
    /// <summary>
    /// Order follows a workload install; Complete and Failed are the end states.
    /// </summary>
    Pending,
    Downloading,
    Extracting,
    Configuring,
    Complete,
    Failed
}
