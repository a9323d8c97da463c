namespace DRADEREX.Eclipse.Models.Licensing;

/// <summary>
/// A workload a licence offers in the setup wizard.
/// </summary>
public class LicenseWorkloadDefinition
{
	public string Id { get; set; } = string.Empty;
	public string Name { get; set; } = string.Empty;
	public string? Description { get; set; }
	public int DefaultPort { get; set; }
	public bool Required { get; set; }
}
