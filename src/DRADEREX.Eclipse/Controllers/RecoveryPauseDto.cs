namespace DRADEREX.Eclipse.Controllers;

/// <summary>
/// DTO for recovery pause status response
/// </summary>
public class RecoveryPauseDto
{
    public bool IsPaused { get; set; }
    public DateTime? PausedUntil { get; set; }
    public string? Reason { get; set; }
    public DateTime? SetAt { get; set; }
    public string? SetByUser { get; set; }
    /// <summary>
    /// Defaults to "Local" when nothing sets the source of the pause.
    /// </summary>
    public string Source { get; set; } = "Local";
}

/// <summary>
/// DTO for updating recovery pause
/// </summary>
public class RecoveryPauseUpdateDto
{
    public bool IsPaused { get; set; }
    /// <summary>
    /// Null leaves the pause without an end time; the service decides how that is treated.
    /// </summary>
    public DateTime? PausedUntil { get; set; }
    public string? Reason { get; set; }
}
