using DRADEREX.Eclipse.Authorization;
using DRADEREX.Eclipse.Configuration;
using DRADEREX.Eclipse.Models.Dtos;
using DRADEREX.Eclipse.Services;
using DRADEREX.Eclipse.Services.Demo;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;

namespace DRADEREX.Eclipse.Controllers;

/// <summary>
/// API controller for supervisor management endpoints.
/// Provides global configuration settings and channel management.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Tags("Supervisor Management")]
[SupervisorAuthorize]
public class SupervisorController : ControllerBase
{
    private readonly ILogger<SupervisorController> _logger;
    private readonly IOptionsMonitor<SupervisorConfiguration> _configuration;
    private readonly IConfigurationPersistenceService _configPersistence;
    /// <summary>
    /// Both optional services may be absent from DI; each endpoint decides how to act on null.
    /// </summary>
    private readonly IRecoveryPauseService? _recoveryPauseService;
    private readonly DemoModeService? _demoModeService;

    /// <summary>
    /// Initializes a new instance of the <see cref="SupervisorController"/> class.
    /// </summary>
    public SupervisorController(
        ILogger<SupervisorController> logger,
        IOptionsMonitor<SupervisorConfiguration> configuration,
        IConfigurationPersistenceService configPersistence,
        IRecoveryPauseService? recoveryPauseService = null,
        DemoModeService? demoModeService = null)
    {
        _logger = logger;
        _configuration = configuration;
        _configPersistence = configPersistence;
        _recoveryPauseService = recoveryPauseService;
        _demoModeService = demoModeService;
    }

    /// <summary>
    /// Gets the current supervisor configuration (global settings).
    /// </summary>
    /// <returns>Current supervisor configuration including channel, timeouts, and restart settings.</returns>
    [HttpGet("config")]
    [ProducesResponseType(typeof(SupervisorConfigDto), StatusCodes.Status200OK)]
    public ActionResult<SupervisorConfigDto> GetConfiguration()
    {
        // CurrentValue reflects reloaded configuration, so a persisted channel change appears here
        // once the source reloads.
        var config = _configuration.CurrentValue;

        return Ok(new SupervisorConfigDto
        {
            Channel = config.DefaultChannel,  // Component Registry branch or tag
            UpdateCheckIntervalMinutes = config.UpdateCheckIntervalMinutes,
            HealthCheckTimeoutSeconds = config.HealthCheckTimeoutSeconds,
            WorkloadRestartDelaySeconds = config.WorkloadRestartDelaySeconds,
            MaxRestartAttempts = config.MaxRestartAttempts,
            RestartWindowMinutes = config.RestartWindowMinutes,
            WorkloadsDirectory = config.WorkloadsDirectory,
            NuGetFeedUrl = config.NuGetFeedUrl
        });
    }

    /// <summary>
    /// Gets the current global channel (git branch) for Component Registry.
    /// </summary>
    /// <returns>Current channel setting.</returns>
    [HttpGet("channel")]
    [ProducesResponseType(typeof(ChannelDto), StatusCodes.Status200OK)]
    public ActionResult<ChannelDto> GetChannel()
    {
        var config = _configuration.CurrentValue;

        return Ok(new ChannelDto
        {
            Channel = config.DefaultChannel
        });
    }

    /// <summary>
    /// Sets the global channel (git branch) for Component Registry.
    /// This affects all workloads/apps that use Component Registry.
    /// </summary>
    /// <param name="channelUpdate">Channel value to set (e.g., "main"); only the part after the last '/' is kept.</param>
    /// <returns>Updated channel configuration.</returns>
    [HttpPut("channel")]
    [ProducesResponseType(typeof(ChannelDto), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status500InternalServerError)]
    public async Task<ActionResult<ChannelDto>> SetChannel([FromBody] ChannelDto channelUpdate)
    {
        if (channelUpdate == null)
        {
            return BadRequest(new { error = "Request body is missing or invalid" });
        }

        if (string.IsNullOrWhiteSpace(channelUpdate.Channel))
        {
            return BadRequest(new { error = "Channel cannot be empty" });
        }

        // Validate channel name - should be a valid git branch name
        var channel = channelUpdate.Channel;
        // "refs/heads/main" becomes "main"; other slashes belong to the branch name, as in
        // "feature/x".
        if (channel.StartsWith("refs/heads/"))
        {
            // Extract branch name from refs/heads/main style input
            channel = channel.Substring("refs/heads/".Length);
        }

        // Basic validation - alphanumeric, hyphens, underscores, and dots (for "9.2.26042" style tags/branches),
        // in segments joined by single slashes
        if (channel.Length > 100 || !System.Text.RegularExpressions.Regex.IsMatch(channel, @"^[a-zA-Z0-9._-]+(/[a-zA-Z0-9._-]+)*$"))
        {
            // The length and character checks run on the stripped name, not the raw input.
            return BadRequest(new { error = "Invalid channel name. Must be a valid git branch name (alphanumeric, dots, dashes, and underscores, with slashes between segments)" });
        }

        _logger.LogInformation("Setting global channel to {Channel}", channel);

        // Persist configuration change
        var result = await _configPersistence.UpdateConfigurationAsync("Supervisor", "DefaultChannel", channel);
        // The DTO is returned only after the change is saved; on failure the running configuration
        // is left as it was.
        if (!result)
        {
            _logger.LogError("Failed to persist channel change to {Channel}", channel);
            return StatusCode(StatusCodes.Status500InternalServerError, new { error = "Failed to save configuration change" });
        }

        _logger.LogInformation("Successfully persisted channel change to {Channel}", channel);

        return Ok(new ChannelDto
        {
            Channel = channel
        });
    }

    /// <summary>
    /// Gets the current recovery pause status.
    /// </summary>
    [HttpGet("recovery-pause")]
    [ProducesResponseType(typeof(RecoveryPauseDto), StatusCodes.Status200OK)]
    public ActionResult<RecoveryPauseDto> GetRecoveryPauseStatus()
    {
        // With no pause service, recovery is reported as not paused instead of as an error, so
        // readers always get a status.
        if (_recoveryPauseService == null)
        {
            return Ok(new RecoveryPauseDto
            {
                IsPaused = false
            });
        }

        var pauseInfo = _recoveryPauseService.GetPauseInfo();

        return Ok(new RecoveryPauseDto
        {
            IsPaused = pauseInfo.IsPaused,
            PausedUntil = pauseInfo.PausedUntil,
            Reason = pauseInfo.Reason,
            Source = pauseInfo.Source.ToString(),
            SetAt = pauseInfo.SetAt,
            SetByUser = pauseInfo.SetByUser
        });
    }

    /// <summary>
    /// Sets or clears the local recovery pause state.
    /// Returns 400 if the pause service is unavailable or the request is invalid.
    /// </summary>
    /// <param name="pauseUpdate">Pause configuration with expiration, reason, and state.</param>
    /// <returns>Current pause state.</returns>
    [HttpPut("recovery-pause")]
    [ProducesResponseType(typeof(RecoveryPauseDto), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    public async Task<ActionResult<RecoveryPauseDto>> SetRecoveryPause([FromBody] RecoveryPauseUpdateDto pauseUpdate)
    {
        // Writes fail with 400 when the service is missing, unlike the read endpoint, which
        // returns a default.
        if (_recoveryPauseService == null)
        {
            return BadRequest(new { error = "Recovery pause service not available" });
        }

        if (pauseUpdate == null)
        {
            return BadRequest(new { error = "Request body is missing or invalid" });
        }

        // Validate expiration time if provided
        if (pauseUpdate.PausedUntil.HasValue)
        {
            // Compared against UTC; a PausedUntil sent with a local Kind is compared as if it were
            // UTC.
            if (pauseUpdate.PausedUntil.Value <= DateTime.UtcNow)
            {
                return BadRequest(new { error = "Expiration time must be in the future" });
            }
        }

        _logger.LogInformation(
            "Setting recovery pause to {Paused}{Until}. Reason: {Reason}",
            pauseUpdate.IsPaused,
            pauseUpdate.PausedUntil.HasValue ? $" until {pauseUpdate.PausedUntil}" : "",
            pauseUpdate.Reason ?? "Not specified"
        );

        // Update local pause state with operator reason
        await _recoveryPauseService.SetLocalPauseAsync(
            pauseUpdate.IsPaused,
            pauseUpdate.Reason,
            pauseUpdate.PausedUntil
        );

        // Get updated pause info
        var pauseInfo = _recoveryPauseService.GetPauseInfo();

        // The state is read back after the update, so the response reflects what the service
        // stored, including SetAt and SetByUser.
        return Ok(new RecoveryPauseDto
        {
            IsPaused = pauseInfo.IsPaused,
            PausedUntil = pauseInfo.PausedUntil,
            Reason = pauseInfo.Reason,
            Source = pauseInfo.Source.ToString(),
            SetAt = pauseInfo.SetAt,
            SetByUser = pauseInfo.SetByUser
        });
    }

    /// <summary>
    /// Clears recovery pause state (resume automatic recovery).
    /// </summary>
    [HttpDelete("recovery-pause")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    public async Task<IActionResult> ClearRecoveryPause()
    {
        if (_recoveryPauseService == null)
        {
            return BadRequest(new { error = "Recovery pause service not available" });
        }

        _logger.LogInformation("Clearing local recovery pause");

        // No expiry is passed, so this resumes immediately rather than setting a timed state.
        await _recoveryPauseService.SetLocalPauseAsync(false, "Manually resumed");

        return NoContent();
    }

    /// <summary>
    /// Gets the in-memory demo recycle status. Returns 404 when DemoMode is disabled.
    /// </summary>
    [HttpGet("demo/status")]
    [ProducesResponseType(typeof(DemoModeStatus), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public ActionResult<DemoModeStatus> GetDemoStatus()
    {
        // The null-forgiving use of the demo service assumes IsDemoMode is only true when the
        // service is registered.
        if (!_configuration.CurrentValue.IsDemoMode)
            return NotFound(new { error = "Demo mode is not enabled" });

        return Ok(_demoModeService!.Status);
    }

    /// <summary>
    /// Triggers an immediate demo recycle cycle. Returns 404 when DemoMode is disabled.
    /// </summary>
    [HttpPost("demo/recycle")]
    [ProducesResponseType(StatusCodes.Status202Accepted)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public ActionResult RecycleDemoNow()
    {
        if (!_configuration.CurrentValue.IsDemoMode)
            return NotFound(new { error = "Demo mode is not enabled" });

        _logger.LogInformation("Manual demo recycle triggered via API");
        // Runs in the background with no cancellation, so the cycle keeps going after the request
        // ends; its exceptions are not seen here.
        _ = Task.Run(() => _demoModeService!.RunDemoCycleAsync(CancellationToken.None));
        // 202 only means the cycle was started; use demo/status to follow progress.
        return Accepted(new { message = "Demo recycle started" });
    }
}

/// <summary>
/// Data transfer object for supervisor configuration
/// </summary>
public class SupervisorConfigDto
{
    /// <summary>
    /// Channel for Component Registry updates (main, feature/my-feature, etc.).
    /// </summary>
    public string Channel { get; set; } = string.Empty;

    /// <summary>
    /// How often to check for updates (in minutes)
    /// </summary>
    public int UpdateCheckIntervalMinutes { get; set; }

    /// <summary>
    /// Timeout for workload health checks (in seconds)
    /// </summary>
    public int HealthCheckTimeoutSeconds { get; set; }

    /// <summary>
    /// Delay before restarting failed workloads (in seconds)
    /// </summary>
    public int WorkloadRestartDelaySeconds { get; set; }

    /// <summary>
    /// Maximum number of restart attempts before escalation
    /// </summary>
    public int MaxRestartAttempts { get; set; }

    /// <summary>
    /// Time window for counting restart attempts (in minutes)
    /// </summary>
    public int RestartWindowMinutes { get; set; }

    /// <summary>
    /// Directory containing workload installations
    /// </summary>
    public string WorkloadsDirectory { get; set; } = string.Empty;

    /// <summary>
    /// NuGet feed URL for ComponentRegistry packages
    /// </summary>
    public string NuGetFeedUrl { get; set; } = string.Empty;
}
