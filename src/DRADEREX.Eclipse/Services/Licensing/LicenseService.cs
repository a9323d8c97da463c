using System.Text.Json;
using DRADEREX.Eclipse.Configuration;
using DRADEREX.Eclipse.Models.Licensing;
using DRADEREX.Eclipse.Services.Backup;
using Microsoft.Extensions.Options;

namespace DRADEREX.Eclipse.Services.Licensing;

/// <summary>
/// The licence: found in an Eclipse Classic install or stored by the setup wizard, validated and
/// its workloads listed by the portal. The stored licence is <c>license.json</c> in the state
/// directory, its key encrypted at rest; the DRADEREX backup credentials that it carries feed the
/// backup credential cache.
/// </summary>
public class LicenseService : ILicenseService
{
    private static readonly JsonSerializerOptions _jsonOptions = new() { WriteIndented = true };

    private readonly IPortalApiClient _portalApiClient;
    private readonly EclipseClassicDetector _classicDetector;
    private readonly IDraderexBackupCredentialCache _credentialCache;
    private readonly ILogger<LicenseService> _logger;
    private readonly string _licenseFile;

    public LicenseService(
        IPortalApiClient portalApiClient,
        EclipseClassicDetector classicDetector,
        IDraderexBackupCredentialCache credentialCache,
        IOptions<SupervisorConfiguration> configuration,
        ILogger<LicenseService> logger)
    {
        _portalApiClient = portalApiClient;
        _classicDetector = classicDetector;
        _credentialCache = credentialCache;
        _logger = logger;
        _licenseFile = Path.Combine(configuration.Value.StateDirectory, "license.json");
    }

    /// <summary>
    /// The stored licence, else the one in the Eclipse Classic install, else null.
    /// </summary>
    public async Task<LicenseInfo?> DetectExistingLicenseAsync()
    {
        var stored = await GetLicenseInfoAsync();
        if (stored != null)
            return stored;

        var classic = await _classicDetector.DetectClassicLicenseAsync();
        return classic == null ? null : new LicenseInfo
        {
            SerialNumber = classic.SerialNumber.Trim(),
            CompanyName = classic.V4Name.Trim(),
            Source = LicenseSource.ClassicDetected,
            Type = LicenseType.Classic
        };
    }

    /// <summary>
    /// An empty key is refused without asking the portal; otherwise the portal's refusal is the
    /// error, and a licence it accepts is valid unless it does not allow installing Pro.
    /// </summary>
    public async Task<LicenseValidationResult> ValidateLicenseAsync(string licenseKey)
    {
        if (string.IsNullOrWhiteSpace(licenseKey))
            return new LicenseValidationResult { ErrorMessage = "Please enter a license key." };

        try
        {
            var response = await _portalApiClient.ValidateLicenseAsync(licenseKey.Trim());
            var info = new LicenseInfo
            {
                SerialNumber = string.IsNullOrEmpty(response.ClassicSerialNumber) ? licenseKey.Trim() : response.ClassicSerialNumber,
                ProSerialNumber = string.IsNullOrEmpty(response.ProSerialNumber) ? null : response.ProSerialNumber,
                CompanyName = response.CompanyName,
                CompanyLocation = response.CompanyLocation,
                Source = LicenseSource.Entered,
                Type = string.IsNullOrEmpty(response.ProSerialNumber) ? LicenseType.Classic : LicenseType.Pro,
                UpdateChannel = response.UpdateChannel,
                MaximumVersion = string.IsNullOrEmpty(response.MaximumVersion) ? null : response.MaximumVersion,
                EnabledWorkloads = response.EnabledWorkloads,
                OverrideClassicUpdateUrl = response.OverrideClassicUpdateUrl,
                NoEclipseClassic = response.NoEclipseClassic,
                SupervisorConfig = response.SupervisorConfig
            };

            var allowed = !bool.TryParse(response.AllowProInstall, out var allowProInstall) || allowProInstall;
            return new LicenseValidationResult { IsValid = allowed, LicenseInfo = info };
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or TaskCanceledException)
        {
            _logger.LogWarning("Licence validation failed: {Reason}", ex.Message);
            return new LicenseValidationResult { ErrorMessage = ex.Message };
        }
    }

    public Task<AvailableWorkloads> GetAvailableWorkloadsAsync(string licenseKey) =>
        _portalApiClient.GetAvailableWorkloadsAsync(licenseKey);

    public async Task StoreLicenseAsync(string licenseKey, LicenseInfo licenseInfo)
    {
        await SaveAsync(new StoredLicense
        {
            EncryptedKey = DpapiSecret.Encrypt(licenseKey),
            StoredAt = DateTime.UtcNow,
            Info = licenseInfo
        });
        _logger.LogInformation("Stored licence {SerialNumber} for {Company}", licenseInfo.SerialNumber, licenseInfo.CompanyName);
    }

    /// <summary>
    /// Null when no licence is stored or the file cannot be read.
    /// </summary>
    public async Task<StoredLicense?> GetStoredLicenseAsync()
    {
        if (!File.Exists(_licenseFile))
            return null;

        try
        {
            return JsonSerializer.Deserialize<StoredLicense>(await File.ReadAllTextAsync(_licenseFile));
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            _logger.LogError(ex, "Could not read the stored licence {Path}", _licenseFile);
            return null;
        }
    }

    public async Task<LicenseInfo?> GetLicenseInfoAsync() => (await GetStoredLicenseAsync())?.Info;

    /// <summary>
    /// Replaces the stored licence's information, keeping its key.
    /// </summary>
    public async Task UpdateLicenseInfoAsync(LicenseInfo licenseInfo)
    {
        var stored = await GetStoredLicenseAsync() ?? new StoredLicense { StoredAt = DateTime.UtcNow };
        stored.Info = licenseInfo;
        await SaveAsync(stored);
    }

    private async Task SaveAsync(StoredLicense license)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_licenseFile)!);
        await File.WriteAllTextAsync(_licenseFile, JsonSerializer.Serialize(license, _jsonOptions));

        if (license.Info.SupervisorConfig?.Backup is { } backup)
            _credentialCache.Save(backup);
    }
}
