/*
 * Describes a package source, whose portal package falls back to PackageId when PortalPackage is
 * null, empty or whitespace.
 */
namespace DRADEREX.Eclipse.Models;

public class PackageSourceConfig
{
    public PackageProvider Provider { get; set; }
    public string PackageId { get; set; } = "";
    public string ExecutableName { get; set; } = "";
    public string? PortalPackage { get; set; }

    /// <summary>
    /// For example, PortalPackage " " with PackageId "app" gives "app".
    /// </summary>
    public string EffectivePortalPackage =>
        !string.IsNullOrWhiteSpace(PortalPackage) ? PortalPackage : PackageId;
}
