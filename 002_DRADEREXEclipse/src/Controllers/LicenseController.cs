using DRADEREX.Eclipse.Configuration;
using DRADEREX.Eclipse.Models.Dtos;
using DRADEREX.Eclipse.Services;
using DRADEREX.Eclipse.Services.Setup;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using System.Text.Json;

namespace DRADEREX.Eclipse.Controllers;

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
