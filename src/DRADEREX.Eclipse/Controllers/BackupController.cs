/*
 * Supervisor-only HTTP endpoints that read and change backup settings, report backup health and
 * start backup work on demand. Reads come from the backup service's Status and Configuration
 * snapshots, plus the RavenDB URL from the server config reader and the install path from the
 * classic detector. UpdateConfig validates the incoming DTO and builds a fresh configuration that
 * carries over the fields the DTO does not expose. It saves that configuration and then answers
 * through GetConfig, so the response shows the stored state. The trigger endpoints call the
 * scheduler or one component manager, then read that component's status back to build the result.
 * Trigger failures that the code handles return 200 with Success set to false.
 */
using DRADEREX.Eclipse.Authorization;
using DRADEREX.Eclipse.Services.Backup;
using DRADEREX.Eclipse.Services.Licensing;
using DRADEREX.Eclipse.Services.Telemetry;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace DRADEREX.Eclipse.Controllers;

/// <summary>
/// Manages backup configuration, status, and manual triggers. Supervisor-role only.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Tags("Backup")]
[SupervisorAuthorize]
public class BackupController : ControllerBase
{
    private readonly ILogger<BackupController> _logger;
    private readonly IBackupService _backupService;
    /// <summary>
    /// Used only by TriggerAll, which runs the whole cycle rather than a single component.
    /// </summary>
    private readonly BackupSchedulerService _scheduler;
    private readonly IRavenDbBackupManager _ravenDbManager;
    private readonly IClassicBackupManager _classicManager;
    private readonly ICloudUploadManager _cloudUploadManager;
    /// <summary>
    /// Read only in GetConfig, where it supplies the RavenDB URL.
    /// </summary>
    private readonly IServerConfigReader _serverConfigReader;
    /// <summary>
    /// Supplies the Classic install path shown by GetConfig when no override is configured.
    /// </summary>
    private readonly EclipseClassicDetector _classicDetector;
    /// <summary>
    /// Consulted only to compute DraderexBackupAvailable; nothing here writes to it.
    /// </summary>
    private readonly IDraderexBackupCredentialCache _draderexCredentialCache;

    public BackupController(
        ILogger<BackupController> logger,
        IBackupService backupService,
        BackupSchedulerService scheduler,
        IRavenDbBackupManager ravenDbManager,
        IClassicBackupManager classicManager,
        ICloudUploadManager cloudUploadManager,
        IServerConfigReader serverConfigReader,
        EclipseClassicDetector classicDetector,
        IDraderexBackupCredentialCache draderexCredentialCache)
    {
        _logger = logger;
        _backupService = backupService;
        _scheduler = scheduler;
        _ravenDbManager = ravenDbManager;
        _classicManager = classicManager;
        _cloudUploadManager = cloudUploadManager;
        _serverConfigReader = serverConfigReader;
        _classicDetector = classicDetector;
        _draderexCredentialCache = draderexCredentialCache;
    }

    /// <summary>
    /// Gets the current backup status including per-component health.
    /// </summary>
    [HttpGet("status")]
    [ProducesResponseType(typeof(BackupStatusDto), 200)]
    public ActionResult<BackupStatusDto> GetStatus()
    {
        // Status is read once and projected field by field; OverallHealth is converted with
        // ToString, while the per-component objects are passed through as they are.
        var status = _backupService.Status;
        return Ok(new BackupStatusDto
        {
            OverallHealth = status.OverallHealth.ToString(),
            LastChecked = status.LastChecked,
            RavenDb = status.RavenDb,
            Classic = status.Classic,
            CloudUpload = status.CloudUpload
        });
    }

    /// <summary>
    /// Gets the current backup configuration. The stored account key is not returned.
    /// </summary>
    [HttpGet("config")]
    [ProducesResponseType(typeof(BackupConfigDto), 200)]
    public async Task<ActionResult<BackupConfigDto>> GetConfig()
    {
        var cfg = _backupService.Configuration;
        // The reader may yield null, and the null-conditional below then leaves RavenDbUrl null
        // instead of failing the request.
        var serverConfig = await _serverConfigReader.ReadServerConfigAsync();

        // HasCustomerAzureKey only says whether an encrypted key is stored; the key itself is
        // never copied into the DTO.
        return Ok(new BackupConfigDto
        {
            Enabled = cfg.Enabled,
            Schedule = cfg.Schedule.ToString(),
            LocalBackupPath = cfg.LocalBackupPath,
            RetentionDays = cfg.RetentionDays,
            RavenDbEnabled = cfg.RavenDb.Enabled,
            RavenDbIncrementalSchedule = cfg.RavenDb.IncrementalSchedule?.ToString(),
            RavenDbUrl = serverConfig?.RavenUrl,
            ClassicEnabled = cfg.Classic.Enabled,
            ClassicEclipsePath = cfg.Classic.EclipsePathOverride ?? _classicDetector.InstallPath,
            CloudEnabled = cfg.CloudUpload.Enabled,
            CloudStorageMode = cfg.CloudUpload.StorageMode.ToString(),
            CustomerAzureAccountName = cfg.CloudUpload.CustomerAzureAccountName,
            CustomerAzureContainerName = cfg.CloudUpload.CustomerAzureContainerName,
            HasCustomerAzureKey = !string.IsNullOrEmpty(cfg.CloudUpload.CustomerAzureAccountKeyEncrypted),
            DraderexBackupAvailable = IsDraderexBackupAvailable(),
        });
    }

    /// <summary>
    /// Returns true if cached backup credentials exist and are not expired or near expiry.
    /// </summary>
    private bool IsDraderexBackupAvailable()
    {
        var creds = _draderexCredentialCache.Load();
        // Returns false both when nothing is cached and when IsExpiredOrNearExpiry reports true,
        // so credentials close to expiry already count as unavailable.
        return creds is not null && !creds.IsExpiredOrNearExpiry();
    }

    /// <summary>
    /// Updates the backup configuration.
    /// </summary>
    [HttpPut("config")]
    [ProducesResponseType(typeof(BackupConfigDto), 200)]
    [ProducesResponseType(400)]
    public async Task<ActionResult<BackupConfigDto>> UpdateConfig([FromBody] BackupConfigDto dto)
    {
        // Rejects a missing body before any field is dereferenced by the parsing below.
        if (dto is null)
            return BadRequest(new { error = "Request body is missing" });

        // Parse and validate schedule preset
        if (!Enum.TryParse<BackupSchedulePreset>(dto.Schedule, ignoreCase: true, out var schedule))
            return BadRequest(new { error = $"Unknown schedule preset '{dto.Schedule}'" });

        // Parse + validate incremental schedule (optional; null = no incrementals)
        BackupSchedulePreset? incrementalSchedule = null;
        // An empty, whitespace-only or "None" value (in any case) means no incremental schedule,
        // so incrementalSchedule stays null and skips the frequency check.
        if (!string.IsNullOrWhiteSpace(dto.RavenDbIncrementalSchedule)
            && !string.Equals(dto.RavenDbIncrementalSchedule, "None", StringComparison.OrdinalIgnoreCase))
        {
            if (!Enum.TryParse<BackupSchedulePreset>(
                    dto.RavenDbIncrementalSchedule, ignoreCase: true, out var parsedIncremental))
                return BadRequest(new
                {
                    error = $"Unknown incremental schedule preset '{dto.RavenDbIncrementalSchedule}'"
                });

            // The incremental preset is compared against the already parsed full-backup preset; a
            // rejection here stops the update before anything is saved.
            if (!parsedIncremental.IsMoreFrequentThan(schedule))
                return BadRequest(new
                {
                    error = "Incremental schedule must be strictly more frequent than the full-backup schedule"
                });

            // Set only after both checks pass, so a null here always means incrementals were
            // turned off.
            incrementalSchedule = parsedIncremental;
        }

        // Parse and validate storage mode
        if (!Enum.TryParse<AzureStorageMode>(dto.CloudStorageMode, ignoreCase: true, out var storageMode))
            return BadRequest(new { error = $"Unknown storage mode '{dto.CloudStorageMode}'" });

        // Checked after the enum parsing, so a request with both a bad storage mode and an empty
        // path reports the storage mode first.
        if (string.IsNullOrWhiteSpace(dto.LocalBackupPath))
            return BadRequest(new { error = "LocalBackupPath is required" });

        // The current configuration supplies RavenTaskId, EclipsePathOverride, ExcludePatterns,
        // RemoteFolderPrefix and, when no new key is sent, the stored encrypted key. None of these
        // can be changed through this endpoint; a ClassicEclipsePath in the DTO is ignored.
        var current = _backupService.Configuration;

        // RetentionDays is clamped to at least 1: 0 or -5 becomes 1, while 30 stays 30. A
        // non-empty plain-text key is encrypted with DpapiSecret before storage; an empty or null
        // key keeps the stored one.
        var updated = new BackupConfiguration
        {
            Enabled = dto.Enabled,
            Schedule = schedule,
            LocalBackupPath = dto.LocalBackupPath,
            RetentionDays = Math.Max(1, dto.RetentionDays),
            RavenDb = new RavenDbBackupConfig
            {
                Enabled = dto.RavenDbEnabled,
                IncrementalSchedule = incrementalSchedule,
                RavenTaskId = current.RavenDb.RavenTaskId
            },
            Classic = new ClassicBackupConfig
            {
                Enabled = dto.ClassicEnabled,
                EclipsePathOverride = current.Classic.EclipsePathOverride,
                ExcludePatterns = current.Classic.ExcludePatterns
            },
            CloudUpload = new CloudUploadConfig
            {
                Enabled = dto.CloudEnabled,
                StorageMode = storageMode,
                CustomerAzureAccountName = dto.CustomerAzureAccountName,
                CustomerAzureContainerName = dto.CustomerAzureContainerName,
                // Only update the key if a non-empty plain-text value was provided
                CustomerAzureAccountKeyEncrypted = string.IsNullOrEmpty(dto.CustomerAzureAccountKey)
                    ? current.CloudUpload.CustomerAzureAccountKeyEncrypted
                    : DpapiSecret.Encrypt(dto.CustomerAzureAccountKey),
                RemoteFolderPrefix = current.CloudUpload.RemoteFolderPrefix,
            }
        };

        // Saving must finish before GetConfig runs, because GetConfig rereads Configuration to
        // build the masked response.
        await _backupService.UpdateConfigurationAsync(updated);

        // Return the saved config (keys masked)
        return await GetConfig();
    }

    /// <summary>
    /// Triggers a full backup cycle across all enabled components.
    /// </summary>
    [HttpPost("trigger")]
    [ProducesResponseType(typeof(BackupTriggerResultDto), 200)]
    public async Task<ActionResult<BackupTriggerResultDto>> TriggerAll(CancellationToken cancellationToken)
    {
        try
        {
            // Awaited, so the response is sent only after the whole cycle ends; cancelling the
            // request token surfaces here as an exception and is caught below.
            await _scheduler.TriggerNowAsync(cancellationToken);
            return Ok(new BackupTriggerResultDto
            {
                Success = true,
                Message = "Backup cycle executed"
            });
        }
        catch (Exception ex)
        {
            // Every exception, cancellation included, is logged and then returned as a 200 result
            // with the exception message in Error.
            _logger.LogError(ex, "Manual backup trigger failed");
            return Ok(new BackupTriggerResultDto
            {
                Success = false,
                Error = ex.Message,
                Message = "Backup cycle failed"
            });
        }
    }

    /// <summary>
    /// Triggers a manual RavenDB full backup.
    /// </summary>
    [HttpPost("trigger/ravendb")]
    [ProducesResponseType(typeof(BackupTriggerResultDto), 200)]
    public async Task<ActionResult<BackupTriggerResultDto>> TriggerRavenDb(CancellationToken cancellationToken)
    {
        // This manager returns a flag instead of throwing on failure, so this endpoint has no
        // catch block.
        var success = await _ravenDbManager.TriggerFullBackupAsync(cancellationToken);

        // On failure the error text comes from the RavenDB component status, read after the
        // trigger call returns.
        return Ok(new BackupTriggerResultDto
        {
            Success = success,
            Message = success ? "RavenDB full backup triggered" : "Trigger failed (see logs)",
            Error = success ? null : _backupService.Status.RavenDb.LastError
        });
    }

    /// <summary>
    /// Triggers a manual Classic file backup.
    /// </summary>
    [HttpPost("trigger/classic")]
    [ProducesResponseType(typeof(BackupTriggerResultDto), 200)]
    public async Task<ActionResult<BackupTriggerResultDto>> TriggerClassic(CancellationToken cancellationToken)
    {
        try
        {
            // A normal return does not mean success; the outcome is judged from the Classic status
            // read afterwards.
            await _classicManager.RunBackupAsync(cancellationToken);
            var status = _backupService.Status.Classic;
            // Success mirrors IsHealthy, so a run that completes without throwing can still report
            // false with the warnings message. Error carries LastError whichever way IsHealthy
            // reads.
            return Ok(new BackupTriggerResultDto
            {
                Success = status.IsHealthy,
                Message = status.IsHealthy ? "Classic backup complete" : "Classic backup finished with warnings",
                Error = status.LastError
            });
        }
        catch (Exception ex)
        {
            // Only exceptions thrown by RunBackupAsync reach this branch; an unhealthy status
            // without an exception is handled above.
            _logger.LogError(ex, "Manual Classic backup trigger failed");
            return Ok(new BackupTriggerResultDto
            {
                Success = false,
                Error = ex.Message,
                Message = "Classic backup failed"
            });
        }
    }

    /// <summary>
    /// Triggers a manual cloud upload.
    /// </summary>
    [HttpPost("trigger/upload")]
    [ProducesResponseType(typeof(BackupTriggerResultDto), 200)]
    public async Task<ActionResult<BackupTriggerResultDto>> TriggerUpload(CancellationToken cancellationToken)
    {
        try
        {
            // As with the Classic trigger, completion alone is not treated as success; the upload
            // status is inspected next.
            await _cloudUploadManager.RunUploadAsync(cancellationToken);
            var status = _backupService.Status.CloudUpload;
            // Success and the message follow CloudUpload.IsHealthy, and LastError is passed
            // through even when the upload is healthy.
            return Ok(new BackupTriggerResultDto
            {
                Success = status.IsHealthy,
                Message = status.IsHealthy ? "Cloud upload complete" : "Cloud upload finished with errors",
                Error = status.LastError
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Manual cloud upload trigger failed");
            return Ok(new BackupTriggerResultDto
            {
                Success = false,
                Error = ex.Message,
                Message = "Cloud upload failed"
            });
        }
    }

    /// <summary>
    /// Tests Azure Blob connectivity with the supplied credentials.
    /// </summary>
    [HttpPost("test-azure")]
    [ProducesResponseType(typeof(BackupTriggerResultDto), 200)]
    [ProducesResponseType(400)]
    public async Task<ActionResult<BackupTriggerResultDto>> TestAzure(
        [FromBody] AzureTestRequestDto request,
        CancellationToken cancellationToken)
    {
        // All three values are required, and whitespace-only strings count as missing.
        if (request is null
            || string.IsNullOrWhiteSpace(request.AccountName)
            || string.IsNullOrWhiteSpace(request.AccountKey)
            || string.IsNullOrWhiteSpace(request.ContainerName))
        {
            return BadRequest(new { error = "AccountName, AccountKey, and ContainerName are required" });
        }

        // Uses the credentials from the request as given, not the saved configuration; the key is
        // neither encrypted nor stored by this call.
        var (success, error) = await _cloudUploadManager.TestAzureConnectionAsync(
            request.AccountName,
            request.AccountKey,
            request.ContainerName,
            cancellationToken);

        // Both outcomes return 200; only the Success flag and the error from the tuple tell them
        // apart.
        return Ok(new BackupTriggerResultDto
        {
            Success = success,
            Message = success ? "Connection successful" : "Connection failed",
            Error = error
        });
    }

    /// <summary>
    /// Returns the available schedule preset definitions with their cron expressions.
    /// </summary>
    [HttpGet("schedules")]
    [ProducesResponseType(typeof(IEnumerable<SchedulePresetDto>), 200)]
    public ActionResult<IEnumerable<SchedulePresetDto>> GetSchedules()
    {
        // The Name values match the schedule preset member names, so a client can send them back
        // to UpdateConfig, which parses them ignoring case. Each cron string comes from
        // ToFullCronExpression on the matching preset.
        var presets = new[]
        {
            new SchedulePresetDto { Name = "Hourly",          Description = "Hourly",           Cron = BackupSchedulePreset.Hourly.ToFullCronExpression() },
            new SchedulePresetDto { Name = "EverySixHours",   Description = "Every 6 hours",    Cron = BackupSchedulePreset.EverySixHours.ToFullCronExpression() },
            new SchedulePresetDto { Name = "EveryTwelveHours",Description = "Every 12 hours",   Cron = BackupSchedulePreset.EveryTwelveHours.ToFullCronExpression() },
            new SchedulePresetDto { Name = "DailyMidnight",   Description = "Daily at midnight", Cron = BackupSchedulePreset.DailyMidnight.ToFullCronExpression() },
            new SchedulePresetDto { Name = "WeeklySunday",    Description = "Weekly on Sunday",  Cron = BackupSchedulePreset.WeeklySunday.ToFullCronExpression() },
        };

        // The list is rebuilt on every call and is not read from configuration.
        return Ok(presets);
    }
}
