using DRADEREX.Eclipse.Models.Licensing;

namespace DRADEREX.Eclipse.Services.Licensing;

/// <summary>
/// Service for license validation, detection, and secure storage
/// </summary>
public interface ILicenseService
{
    /// <summary>
    /// Detects any existing RavenDB license or Eclipse license
    /// </summary>
    Task<LicenseInfo?> DetectExistingLicenseAsync();

    /// <summary>
    /// Validates the license key and checks bootstrap entitlement.
    /// </summary>
    Task<LicenseValidationResult> ValidateLicenseAsync(string licenseKey);

    /// <summary>
    /// Gets the workloads available for the license.
    /// </summary>
    Task<AvailableWorkloads> GetAvailableWorkloadsAsync(string licenseKey);

    /// <summary>
    /// Stores license information securely.
    /// </summary>
    /// <param name="licenseKey">Plain-text license key to store.</param>
    /// <param name="licenseInfo">License metadata (expiry, features, customer
    /// details).</param>
    Task StoreLicenseAsync(string licenseKey, LicenseInfo licenseInfo);

    /// <summary>
    /// Retrieves stored license information securely
    /// </summary>
    Task<StoredLicense?> GetStoredLicenseAsync();

    /// <summary>
    /// Gets the complete license information
    /// </summary>
    Task<LicenseInfo?> GetLicenseInfoAsync();

    /// <summary>
    /// Updates the license information
    /// </summary>
    Task UpdateLicenseInfoAsync(LicenseInfo licenseInfo);
}
