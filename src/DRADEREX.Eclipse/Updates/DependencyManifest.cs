namespace DRADEREX.Eclipse.Updates;

/// <summary>
/// The <c>dependency-manifest.json</c> at the root of a workload package:
/// <c>{ "dependencies": { "ravendb": { "minimumVersion": "6.0.0" } } }</c>.
/// </summary>
public class DependencyManifest
{
    private Dictionary<string, DependencyRequirement> _dependencies = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Requirements keyed by dependency workload id (case-insensitive).</summary>
    public Dictionary<string, DependencyRequirement> Dependencies
    {
        get => _dependencies;
        // Whatever dictionary is assigned (the JSON deserializer creates its own), the keys stay
        // case-insensitive and entries without a requirement are dropped.
        set
        {
            var dependencies = new Dictionary<string, DependencyRequirement>(StringComparer.OrdinalIgnoreCase);
            foreach (var (id, requirement) in value ?? Enumerable.Empty<KeyValuePair<string, DependencyRequirement>>())
            {
                if (requirement != null)
                    dependencies[id] = requirement;
            }

            _dependencies = dependencies;
        }
    }
}

/// <summary>What a package needs from one dependency workload.</summary>
public class DependencyRequirement
{
    /// <summary>Lowest acceptable version, or null for no lower bound.</summary>
    public string? MinimumVersion { get; set; }

    /// <summary>Highest acceptable version, or null for no upper bound.</summary>
    public string? MaximumVersion { get; set; }

    /// <summary>Direct-download URL of the dependency bundle, when the update brings it along.</summary>
    public string? DownloadUrl { get; set; }

    /// <summary>Order among direct-download dependencies; lower updates first.</summary>
    public int UpdatePriority { get; set; }

    /// <summary>Expected SHA256 of the bundle at <see cref="DownloadUrl"/>.</summary>
    public string? Sha256 { get; set; }
}
