/*
 * Supplies built-in health check and version detection settings keyed by workload id, and tells
 * whether a given version detection setting is still the unchanged default. Only the three ids in
 * the endpoint table have defaults.
 */
using DRADEREX.Eclipse.Models;

namespace DRADEREX.Eclipse.Services.Setup;

/// <summary>
/// Built-in health check and version detection settings for the known workloads.
/// </summary>
public interface IWorkloadDefaultsService
{
    /// <summary>
    /// Returns a new object on each call, so callers may change it, such as its port, without
    /// affecting later calls.
    /// </summary>
    HealthCheckConfig? GetDefaultHealthCheck(string workloadId);

    VersionDetectionConfig? GetDefaultVersionDetection(string workloadId);

    /// <summary>
    /// True only when the setting matches the default for this id and carries no custom detail.
    /// </summary>
    bool IsDefaultVersionDetection(string workloadId, VersionDetectionConfig? versionDetection);
}

/// <summary>
/// Defaults for ravendb (port 58085), eclipse-server (8080) and eclipse-agent (8081): an HTTP
/// health check and HTTP version detection. Other ids have none.
/// </summary>
public class WorkloadDefaultsService : IWorkloadDefaultsService
{
    /// <summary>
    /// The default comparer is case-sensitive, so "RavenDB" finds no entry and gets no defaults.
    /// </summary>
    private static readonly Dictionary<string, string> HealthEndpoints = new()
    {
        ["ravendb"] = "http://localhost:58085/setup/alive",
        ["eclipse-server"] = "http://localhost:8080/health",
        ["eclipse-agent"] = "http://localhost:8081/health"
    };

    public HealthCheckConfig? GetDefaultHealthCheck(string workloadId) =>
        HealthEndpoints.TryGetValue(workloadId, out var endpoint)
            ? new HealthCheckConfig { Type = HealthCheckType.Http, HttpEndpoint = endpoint }
            : null;

    /// <summary>
    /// Offered for exactly the ids that have a health endpoint, so both defaults come or go
    /// together.
    /// </summary>
    public VersionDetectionConfig? GetDefaultVersionDetection(string workloadId) =>
        HealthEndpoints.ContainsKey(workloadId)
            ? new VersionDetectionConfig { Type = VersionDetectionType.Http }
            : null;

    public bool IsDefaultVersionDetection(string workloadId, VersionDetectionConfig? versionDetection)
    {
        var defaults = GetDefaultVersionDetection(workloadId);
        // For example, an Http detection with a VersionPattern set returns false, as does any
        // setting for an unknown id, whose default is null.
        return defaults != null && versionDetection != null
            && versionDetection.Type == defaults.Type
            && versionDetection.FilePath == null && versionDetection.RegistryKey == null
            && versionDetection.Command == null && versionDetection.VersionPattern == null;
    }
}
