/*
 * Runs as a hosted background loop: wait, ask IWorkloadUpdateService for every workload's state,
 * count the entries with UpdateAvailable set and store that count in IUpdateAvailabilityState. The
 * first wait is ten seconds, and each later wait is read again from the live options, so a changed
 * interval applies from the next pause. A failed check is only logged, and the count stored last
 * stays in place.
 */
using DRADEREX.Eclipse.Configuration;
using Microsoft.Extensions.Options;

namespace DRADEREX.Eclipse.Updates;

/// <summary>
/// Checks every workload for updates shortly after start and then every
/// UpdateCheckIntervalMinutes, and publishes how many have one.
/// </summary>
public class UpdateCheckService : BackgroundService
{
    private readonly IWorkloadUpdateService _updateService;
    private readonly IUpdateAvailabilityState _availability;
    private readonly IOptionsMonitor<SupervisorConfiguration> _configuration;
    private readonly ILogger<UpdateCheckService> _logger;

    public UpdateCheckService(
        IWorkloadUpdateService updateService,
        IUpdateAvailabilityState availability,
        IOptionsMonitor<SupervisorConfiguration> configuration,
        ILogger<UpdateCheckService> logger)
    {
        _updateService = updateService;
        _availability = availability;
        _configuration = configuration;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var delay = TimeSpan.FromSeconds(10);
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(delay, stoppingToken);
                var updates = await _updateService.CheckForUpdatesAsync(stoppingToken);
                var available = updates.Values.Count(u => u.UpdateAvailable);
                _availability.SetCount(available);
                _logger.LogInformation("Update check found {Count} workload(s) with an update", available);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Update check failed");
            }

            // Math.Max keeps the wait at one minute or more: a setting of 0 or -5 gives 1 minute,
            // and 30 gives 30. This line also runs after a failed check.
            delay = TimeSpan.FromMinutes(Math.Max(1, _configuration.CurrentValue.UpdateCheckIntervalMinutes));
        }
    }
}
