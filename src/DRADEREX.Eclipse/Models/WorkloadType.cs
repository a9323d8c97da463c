namespace DRADEREX.Eclipse.Models;

/// <summary>
/// The kind of program a workload runs; Custom covers everything without special handling.
/// </summary>
public enum WorkloadType
{
    Custom,
    RavenDB,
    EclipseServer,
    EclipseAgent,
    EclipseClassic
}
