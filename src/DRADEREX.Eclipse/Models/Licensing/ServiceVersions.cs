/*
 * Models version catalogue and license response data: which workloads exist and which are listed
 * as required or optional, the package versions offered for each service, and supervisor settings
 * for banners, recovery pauses and backups. Each service's package lists all its versions and
 * names a latest one separately; nothing here ties the two together.
 */
namespace DRADEREX.Eclipse.Models.Licensing;

public class AvailableWorkloads
{
	public List<LicenseWorkloadDefinition> Workloads { get; set; } = new();
	/// <summary>
	/// Required and optional ids are separate lists; nothing here keeps them disjoint or checks
	/// them against Workloads.
	/// </summary>
	public List<string> RequiredWorkloadIds { get; set; } = new();
	public List<string> OptionalWorkloadIds { get; set; } = new();
}

public class ServiceVersions
{
    public SoftwarePackage? EclipseClassic { get; set; }
    public SoftwarePackage? EclipseClassicInstall { get; set; }
    public SoftwarePackage? EclipseProServer { get; set; }
    public SoftwarePackage? EclipseProAgent { get; set; }
    public SoftwarePackage? RavenDb { get; set; }
    public SoftwarePackage? EclipseSupervisor { get; set; }
    public string? DisplayMessage { get; set; }
    public string? DisplayUrl { get; set; }
}

public class SoftwarePackage
{
	public List<VersionInformation> AllVersions { get; set; } = new();
	/// <summary>
	/// Latest is nullable and set apart from AllVersions, so it can be null even when versions are
	/// listed.
	/// </summary>
	public VersionInformation? Latest { get; set; }
}

public class VersionInformation
{
	/// <summary>
	/// Defaults to the parameterless System.Version, 0.0, so an unset version sorts below a real
	/// one such as 1.2.
	/// </summary>
	public Version Version { get; set; } = new();
	public DateTime ReleaseDate { get; set; }
	public string PackageUrl { get; set; } = string.Empty;
	public string? ReleaseNotes { get; set; }
	public string ReleaseNotesUrl { get; set; } = string.Empty;
	/// <summary>
	/// Defaults to true, so a version counts as available unless it is marked otherwise.
	/// </summary>
	public bool Available { get; set; } = true;
}

public class LicenseInfoResponse
{
    public string ClassicSerialNumber { get; set; } = string.Empty;
    public string ProSerialNumber { get; set; } = string.Empty;
    /// <summary>
    /// A string rather than a bool, and empty by default.
    /// </summary>
    public string AllowProInstall { get; set; } = string.Empty;
	public string CompanyName { get; set; } = string.Empty;
	public string CompanyLocation { get; set; } = string.Empty;
	public string UpdateChannel { get; set; } = "stable";
	public string MaximumVersion { get; set; } = string.Empty;
	public Dictionary<string, bool> EnabledWorkloads { get; set; } = new();
	public string? OverrideClassicUpdateUrl { get; set; }
	public bool NoEclipseClassic { get; set; }
	public SupervisorConfig? SupervisorConfig { get; set; }
}

public class SupervisorConfig
{
	public BannerConfig? Banner { get; set; }
	/// <summary>
	/// Onboarding and migration both default to true, so they stay on unless the config turns them
	/// off.
	/// </summary>
	public bool ShowOnboarding { get; set; } = true;
	public bool AllowMigration { get; set; } = true;
	public PortalRecoveryPauseConfig? RecoveryPause { get; set; }
	/// <summary>
	/// Carries the license as a raw JSON string rather than a parsed object.
	/// </summary>
	public string? RavenDbLicenseJson { get; set; }
	public PortalBackupConfig? Backup { get; set; }
	public Dictionary<string, object>? AdditionalSettings { get; set; }
}

public class PortalBackupConfig
{
	public bool DraderexBackupAvailable { get; set; }
	public string? DraderexAzureAccountName { get; set; }
	public string? DraderexAzureAccountKey { get; set; }
	public string? DraderexAzureContainerName { get; set; }
	public int CredentialsVersion { get; set; }
	/// <summary>
	/// Optional, so credentials with no expiry leave this null.
	/// </summary>
	public DateTime? CredentialsExpiry { get; set; }
}

public class PortalRecoveryPauseConfig
{
	public bool IsPaused { get; set; }
	public DateTime? PausedUntil { get; set; }
	public string? Reason { get; set; }
	public string? SetByUser { get; set; }
	public DateTime? SetAt { get; set; }
}

public class PortalBuildInfo
{
	public bool Available { get; set; }
	public string? Version { get; set; }
	public string? PackageUrl { get; set; }
	public string? Sha256 { get; set; }
	public string? ReleaseNotes { get; set; }
	public string? ReleaseNotesUrl { get; set; }
	public DateTime? BuildDate { get; set; }
}
