using DRADEREX.Eclipse.Configuration;
using DRADEREX.Eclipse.Models.Dtos;
using DRADEREX.Eclipse.Services;
using DRADEREX.Eclipse.Services.Licensing;
using DRADEREX.Eclipse.Services.Setup;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using System.Text.Json;

namespace DRADEREX.Eclipse.Controllers;

/// <summary>
/// The licence and setup API: validate a licence key with the portal, detect Eclipse Classic and
/// its licence, and apply a setup configuration once a licence is stored.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize(Policy = "SupervisorPolicy")]
public class LicenseController : ControllerBase
{
    private readonly ILicenseService _licenseService;
    private readonly EclipseClassicDetector _classicDetector;
    private readonly ISetupInstallationService _installationService;
    private readonly ILogger<LicenseController> _logger;

    public LicenseController(
        ILicenseService licenseService,
        EclipseClassicDetector classicDetector,
        ISetupInstallationService installationService,
        ILogger<LicenseController> logger)
    {
        _licenseService = licenseService;
        _classicDetector = classicDetector;
        _installationService = installationService;
        _logger = logger;
    }

    /// <summary>
    /// Validates a licence key with the portal; 400 with the reason when it is refused.
    /// </summary>
    [HttpPost("validate")]
    public async Task<ActionResult<LicenseValidationResult>> Validate([FromBody] ValidateLicenseRequest request)
    {
        var result = await _licenseService.ValidateLicenseAsync(request.LicenseKey);
        return result.IsValid ? Ok(result) : BadRequest(result);
    }

    /// <summary>
    /// Whether Eclipse Classic is installed, its version and the licence in its install.
    /// </summary>
    [HttpGet("classic")]
    public async Task<ActionResult<ClassicDetectionResult>> DetectClassic()
    {
        var license = await _classicDetector.DetectClassicLicenseAsync();
        return Ok(new ClassicDetectionResult
        {
            IsInstalled = _classicDetector.IsClassicInstalled(),
            Version = _classicDetector.GetInstalledVersion()?.ToString(),
            License = license == null ? null : new ClassicLicenseInfo
            {
                CompanyName = license.V4Name.Trim(),
                SerialNumber = license.SerialNumber.Trim(),
                MultiUCode = license.MultiUCode.Trim()
            }
        });
    }

    /// <summary>
    /// Registers and installs the configured workloads, and starts the enabled ones when the
    /// metadata's StartAfterInstall is true. Refused (403) while no licence is stored.
    /// </summary>
    [HttpPost("setup")]
    public async Task<ActionResult<Dictionary<string, WorkloadInstallResult>>> ApplySetup([FromBody] SetupConfiguration configuration, CancellationToken cancellationToken)
    {
        if (await _licenseService.GetStoredLicenseAsync() == null)
            return StatusCode(StatusCodes.Status403Forbidden, new { error = "No licence is stored; validate and store a licence first." });

        if (!await _installationService.CreateWorkloadDefinitionsAsync(configuration.Workloads))
            return StatusCode(StatusCodes.Status500InternalServerError, new { error = "Could not create the workload definitions." });

        var results = await _installationService.InstallWorkloadsAsync(configuration.Workloads, null, cancellationToken);
        if (configuration.Metadata.TryGetValue("StartAfterInstall", out var start) && start is JsonElement { ValueKind: JsonValueKind.True })
        {
            await _installationService.StartWorkloadsAsync(configuration.Workloads
                .Where(w => w.Enabled && results.GetValueOrDefault(w.Id)?.Success == true).Select(w => w.Id).ToList());
        }

        _logger.LogInformation("Setup configuration applied for {Count} workloads", configuration.Workloads.Count);
        return Ok(results);
    }
}

/// <summary>
/// Request model for license validation
/// </summary>
public class ValidateLicenseRequest
{
    /// <summary>
    /// License key to validate
    /// </summary>
    public string LicenseKey { get; set; } = string.Empty;
}

/// <summary>
/// Result of detecting Classic CRM installation
/// </summary>
public class ClassicDetectionResult
{
    /// <summary>
    /// Whether Classic is installed
    /// </summary>
    public bool IsInstalled { get; set; }

    /// <summary>
    /// Installed version (e.g., "5.3.27")
    /// </summary>
    public string? Version { get; set; }

    /// <summary>
    /// License information from Classic CRM
    /// </summary>
    public ClassicLicenseInfo? License { get; set; }
}

/// <summary>
/// License information from Classic CRM registry
/// </summary>
public class ClassicLicenseInfo
{
    /// <summary>
    /// Company name from license
    /// </summary>
    public string CompanyName { get; set; } = string.Empty;

    /// <summary>
    /// License serial number
    /// </summary>
    public string SerialNumber { get; set; } = string.Empty;

    /// <summary>
    /// Multi-U code (if applicable)
    /// </summary>
    public string MultiUCode { get; set; } = string.Empty;
}

/// <summary>
/// Setup configuration for all workloads
/// </summary>
public class SetupConfiguration
{
    /// <summary>
    /// List of workload configurations to install.
    /// Defaults to empty list to prevent NullReferenceException.
    /// </summary>
    public List<WorkloadConfiguration> Workloads { get; set; } = new();

    /// <summary>
    /// Additional metadata for the setup
    /// </summary>
    public Dictionary<string, object> Metadata { get; set; } = new();
}
