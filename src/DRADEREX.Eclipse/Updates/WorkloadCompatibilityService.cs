using System.Collections.Concurrent;
using DRADEREX.Eclipse.Services;

namespace DRADEREX.Eclipse.Updates;

/// <summary>
/// Checks an update against the versions its dependency manifest asks for, and against what the
/// installed workloads' manifests allow; orders a batch so dependencies come first.
/// </summary>
public interface IWorkloadCompatibilityService
{
    /// <summary>
    /// Workload ids with each after the ones its manifest depends on.
    /// </summary>
    List<string> GetUpdateOrder(Dictionary<string, DependencyManifest?> manifests);

    Task<CompatibilityCheckResult> CheckUpdateCompatibilityAsync(string workloadId, string version, DependencyManifest manifest);

    /// <summary>
    /// Records the manifest of the version now installed for a workload.
    /// </summary>
    void SetWorkloadManifest(string workloadId, DependencyManifest manifest);
}

public class WorkloadCompatibilityService : IWorkloadCompatibilityService
{
    private readonly IWorkloadRegistry _workloadRegistry;
    private readonly ConcurrentDictionary<string, DependencyManifest> _installedManifests = new(StringComparer.OrdinalIgnoreCase);

    public WorkloadCompatibilityService(IWorkloadRegistry workloadRegistry)
    {
        _workloadRegistry = workloadRegistry;
    }

    public List<string> GetUpdateOrder(Dictionary<string, DependencyManifest?> manifests) =>
        WorkloadUpdateService.TopologicallySortDependencyOrder(
            manifests.Keys,
            manifests.Where(m => m.Value != null).ToDictionary(m => m.Key, m => m.Value!, StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// An installed dependency below the manifest's minimum (that the update does not bring
    /// itself through a download URL) or above its maximum is an error, and so is a new version
    /// above the maximum that an installed workload's manifest allows for this one.
    /// </summary>
    public Task<CompatibilityCheckResult> CheckUpdateCompatibilityAsync(string workloadId, string version, DependencyManifest manifest)
    {
        var result = new CompatibilityCheckResult();
        foreach (var (dependencyId, requirement) in manifest.Dependencies)
        {
            var installed = _workloadRegistry.GetWorkload(dependencyId) == null
                ? null
                : _workloadRegistry.GetWorkloadState(dependencyId).Version;
            if (installed == null)
            {
                result.Issues.Add(new CompatibilityIssue
                {
                    WorkloadId = workloadId,
                    DependencyId = dependencyId,
                    Severity = CompatibilitySeverity.Warning,
                    Message = $"{workloadId} {version} depends on {dependencyId}, whose version is not known"
                });
                continue;
            }

            if (string.IsNullOrEmpty(requirement.DownloadUrl) && IsBelow(installed, requirement.MinimumVersion))
            {
                result.Issues.Add(Error(workloadId, dependencyId, $"{workloadId} {version} needs {dependencyId} {requirement.MinimumVersion} or later; {installed} is installed"));
            }

            if (IsBelow(requirement.MaximumVersion, installed))
            {
                result.Issues.Add(Error(workloadId, dependencyId, $"{workloadId} {version} needs {dependencyId} {requirement.MaximumVersion} or earlier; {installed} is installed"));
            }
        }

        foreach (var (dependentId, dependentManifest) in _installedManifests)
        {
            if (dependentManifest.Dependencies.TryGetValue(workloadId, out var requirement) && IsBelow(requirement.MaximumVersion, version))
            {
                result.Issues.Add(Error(workloadId, dependentId, $"{dependentId} supports {workloadId} up to {requirement.MaximumVersion}, not {version}"));
            }
        }

        return Task.FromResult(result);
    }

    public void SetWorkloadManifest(string workloadId, DependencyManifest manifest) => _installedManifests[workloadId] = manifest;

    private static CompatibilityIssue Error(string workloadId, string dependencyId, string message) =>
        new() { WorkloadId = workloadId, DependencyId = dependencyId, Severity = CompatibilitySeverity.Error, Message = message };

    /// <summary>
    /// True when both versions parse and the first is lower.
    /// </summary>
    private static bool IsBelow(string? version, string? other) =>
        SemanticVersion.TryParse(version, out var a) && a != null
        && SemanticVersion.TryParse(other, out var b) && b != null
        && a.CompareTo(b) < 0;
}
