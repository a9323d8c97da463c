namespace DRADEREX.Eclipse.Configuration;

/// <summary>
/// The "Supervisor:Demo" section.
/// </summary>
public class DemoConfiguration
{
    public bool Enabled { get; set; }

    /// <summary>
    /// How often the demo looks for updates once it runs.
    /// </summary>
    public int UpdateCheckIntervalMinutes { get; set; } = 5;

    /// <summary>
    /// How long the workloads may take to become healthy after a start or update.
    /// </summary>
    public int HealthyTimeoutSeconds { get; set; } = 300;
}
