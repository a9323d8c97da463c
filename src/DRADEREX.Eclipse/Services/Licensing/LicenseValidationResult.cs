using DRADEREX.Eclipse.Models.Licensing;

namespace DRADEREX.Eclipse.Services.Licensing;

/// <summary>
/// The portal's answer to a licence key: valid with the licence's details, or the reason it was
/// refused.
/// </summary>
public class LicenseValidationResult
{
    public bool IsValid { get; set; }
    public string? ErrorMessage { get; set; }
    public LicenseInfo? LicenseInfo { get; set; }
}
