namespace DRADEREX.Eclipse.Models.Licensing;

/// <summary>
/// The portal's answer to an emergency access code: accepted, or refused with its reason.
/// </summary>
public class EmergencyAccessResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
}
