namespace DRADEREX.Eclipse.Services.Setup;

/// <summary>
/// Installation phases for a workload.
/// Order follows a workload install; Complete and Failed are the end states.
/// </summary>
public enum WorkloadInstallPhase
{
    Pending,
    Downloading,
    Extracting,
    Configuring,
    Complete,
    Failed
}
