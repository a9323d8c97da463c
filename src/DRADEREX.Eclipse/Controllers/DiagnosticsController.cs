using DRADEREX.Eclipse.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace DRADEREX.Eclipse.Controllers;

/// <summary>
/// API controller for diagnostics, system information, and event queries.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Produces("application/json")]
[ProducesResponseType(401)]
public class DiagnosticsController : ControllerBase
{
    private readonly IDiagnosticsService _diagnosticsService;
    private readonly ILogger<DiagnosticsController> _logger;

    public DiagnosticsController(
        IDiagnosticsService diagnosticsService,
        ILogger<DiagnosticsController> logger)
    {
        _diagnosticsService = diagnosticsService;
        _logger = logger;
    }

    /// <summary>
    /// Gets current system information.
    /// </summary>
    /// <returns>System information</returns>
    [HttpGet("system")]
    [ProducesResponseType(typeof(SystemInfo), 200)]
    public async Task<ActionResult<SystemInfo>> GetSystemInfo()
    {
        var info = await _diagnosticsService.GetSystemInfoAsync();
        return Ok(info);
    }

    /// <summary>
    /// Gets recent operational events from the last N days.
    /// </summary>
    /// <param name="days">Number of days to query (default: 7)</param>
    /// <param name="maxEvents">Maximum events to return (default: 1000)</param>
    /// <returns>List of recent events</returns>
    [HttpGet("events")]
    [ProducesResponseType(typeof(List<WorkloadEvent>), 200)]
    public async Task<ActionResult<List<WorkloadEvent>>> GetRecentEvents(
        [FromQuery] int days = 7,
        [FromQuery] int maxEvents = 1000)
    {
        var events = await _diagnosticsService.GetRecentEventsAsync(days, maxEvents);
        return Ok(events);
    }

    /// <summary>
    /// Gets operational events for a specific date.
    /// </summary>
    /// <param name="date">Date in yyyy-MM-dd format</param>
    /// <returns>List of events for that date</returns>
    [HttpGet("events/{date}")]
    [ProducesResponseType(typeof(List<WorkloadEvent>), 200)]
    [ProducesResponseType(400)]
    public async Task<ActionResult<List<WorkloadEvent>>> GetEventsByDate(string date)
    {
        // DateTime.TryParse uses the current culture and accepts more than yyyy-MM-dd; any date
        // and time it can parse is passed on, only unparseable input returns 400.
        if (!DateTime.TryParse(date, out var parsedDate))
        {
            return BadRequest("Invalid date format. Use yyyy-MM-dd.");
        }

        var events = await _diagnosticsService.GetEventsByDateAsync(parsedDate);
        return Ok(events);
    }

    /// <summary>
    /// Generates and downloads a supervisor diagnostic ZIP report.
    /// </summary>
    [HttpGet("report")]
    [Authorize(Policy = "SupervisorPolicy")]
    [Produces("application/zip")]
    [ProducesResponseType(typeof(FileResult), 200)]
    public async Task<IActionResult> DownloadDiagnosticReport(CancellationToken ct)
    {
        _logger.LogInformation("Generating diagnostic report");

        var zipPath = await _diagnosticsService.GenerateDiagnosticReportAsync(ct);
        // The download name is built from the host name and a UTC timestamp down to seconds; for
        // example a report made at 14:05:09 UTC gets a name ending in 2025-01-02T140509.zip.
        var fileName = $"EclipsePro-Supervisor-{System.Net.Dns.GetHostName()}-{DateTime.UtcNow:yyyy-MM-ddTHHmmss}.zip";

        // DeleteOnClose removes the temporary zip once the response stream is disposed, so the
        // generated report is not left on disk.
        var stream = new FileStream(zipPath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096,
            FileOptions.DeleteOnClose | FileOptions.Asynchronous);

        // The framework takes ownership of the stream and disposes it after sending, which is what
        // triggers the deletion.
        return File(stream, "application/zip", fileName);
    }

    /// <summary>
    /// Manually uploads the latest diagnostics package to DRADEREX on demand.
    /// </summary>
    [HttpPost("send")]
    [Authorize(Policy = "SupervisorPolicy")]
    [ProducesResponseType(200)]
    [ProducesResponseType(502)]
    public async Task<IActionResult> UploadDiagnosticsPackage(CancellationToken ct)
    {
        var result = await _diagnosticsService.UploadDiagnosticPackageAsync(ct);
        // A failed upload maps to 502 with the service's FailureReason, marking it as a failure of
        // the outbound transfer and not of the request.
        return result.Success ? Ok() : StatusCode(502, new { error = result.FailureReason });
    }
}
