using System.ServiceProcess;
using DRADEREX.Eclipse.Models;
using DRADEREX.Eclipse.Services.Setup;
using DRADEREX.Eclipse.Utilities;
using Microsoft.Extensions.Logging;

namespace DRADEREX.Eclipse.Services.Migration;

/// <summary>
/// Request to transition a single service between UpdateMode values.
/// </summary>
public class ServiceTransitionRequest
{
    public string ServiceName { get; set; } = string.Empty;
    /// <summary>
    /// Monitor is the mode a request carries when the caller sets none.
    /// </summary>
    public WorkloadUpdateMode UpdateMode { get; set; } = WorkloadUpdateMode.Monitor;
    /// <summary>Whether to disable the Windows service during transition (default: true).</summary>
    public bool DisableWindowsService { get; set; } = true;
}

/// <summary>
/// Result of a service transition operation.
/// </summary>
public class ServiceTransitionResult
{
    public bool Success { get; set; }
    /// <summary>
    /// Has no default, so it stays null unless the transition code assigns it.
    /// </summary>
    public string Message { get; set; }
    public string? Error { get; set; }
    /// <summary>
    /// Echoes the requested service so results can be matched back when several run together.
    /// </summary>
    public string ServiceName { get; set; } = string.Empty;
}
