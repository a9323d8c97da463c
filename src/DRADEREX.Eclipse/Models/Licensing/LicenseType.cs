/*
 * Lists the two license kinds, Pro and Classic.
 */
namespace DRADEREX.Eclipse.Models.Licensing;

public enum LicenseType
{
	Pro,
	Classic
}
