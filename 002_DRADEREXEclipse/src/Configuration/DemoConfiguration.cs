namespace DRADEREX.Eclipse.Configuration;

/// <summary>
/// The "Supervisor:Demo" section.
/// </summary>
public class DemoConfiguration
{
    public bool Enabled { get; set; }
}
