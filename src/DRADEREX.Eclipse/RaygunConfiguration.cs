/// <summary>Configuration for Raygun NLog target.</summary>
public class RaygunConfiguration
{
    /// <summary>
    /// Defaults to false when unset, so the Raygun target stays off.
    /// </summary>
    public bool IsEnabled { get; set; }
}
