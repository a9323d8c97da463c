namespace DRADEREX.Eclipse.Models.Licensing;

/// <summary>
/// Where a licence came from: entered by the user, or found in an Eclipse Classic install.
/// </summary>
public enum LicenseSource
{
	Entered,
	ClassicDetected
}
