/*
 * Carries a health status string, empty by default, with optional named entries.
 */
namespace DRADEREX.Eclipse.Models;

public class HealthResponse
{
    public string Status { get; set; } = "";
    public Dictionary<string, object>? Entries { get; set; }
}
