/*
 * Describes license details, and a stored form that pairs an encrypted key and a storage time with
 * those details.
 */
namespace DRADEREX.Eclipse.Models.Licensing;

public class LicenseInfo
{
	public string? SerialNumber { get; set; }
	public string? ProSerialNumber { get; set; }
	public string? CompanyName { get; set; }
	public string? CompanyLocation { get; set; }
	public LicenseSource Source { get; set; }
	public List<string> Features { get; set; } = new();
	public string UpdateChannel { get; set; } = "stable";
	public Dictionary<string, bool> EnabledWorkloads { get; set; } = new();
	public LicenseType Type { get; set; }
	public DateTime? ExpirationDate { get; set; }
	public string? MaximumVersion { get; set; }
	public string? OverrideClassicUpdateUrl { get; set; }
	public bool NoEclipseClassic { get; set; }
	public SupervisorConfig? SupervisorConfig { get; set; }
}

public class StoredLicense
{
	/// <summary>
	/// Starts empty rather than null, so a new StoredLicense has an empty key and a default
	/// LicenseInfo whose update channel reads "stable".
	/// </summary>
	public string EncryptedKey { get; set; } = string.Empty;
	public DateTime StoredAt { get; set; }
	public LicenseInfo Info { get; set; } = new();
}
