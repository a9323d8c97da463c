namespace DRADEREX.Eclipse.Models.Licensing;

/// <summary>
/// A banner the portal asks the Supervisor to show.
/// </summary>
public class BannerConfig
{
	public string? Message { get; set; }
	public string? Url { get; set; }
}
