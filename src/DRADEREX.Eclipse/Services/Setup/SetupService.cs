using DRADEREX.Eclipse.Configuration;
using DRADEREX.Eclipse.Models;
using DRADEREX.Eclipse.Services.Licensing;
using Microsoft.Extensions.Options;

namespace DRADEREX.Eclipse.Services.Setup;

/// <summary>
/// Service for managing the initial setup process.
/// Holds setup progress in a JSON state file plus a separate marker file; the marker alone is
/// enough for IsSetupCompleteAsync to report complete.
/// </summary>
public class SetupService : ISetupService
{
    private readonly ILogger<SetupService> _logger;
    private readonly SupervisorConfiguration _config;
    private readonly ILicenseService _licenseService;
    private readonly EclipseClassicDetector _classicDetector;
    private readonly IWorkloadRegistry _workloadRegistry;
    private readonly string _setupStateFile;
    private readonly string _setupCompleteMarker;
    /// <summary>
    /// Filled on first GetStateAsync and returned for the life of this instance, so later edits to
    /// the state file on disk are not reread.
    /// </summary>
    private SetupState? _cachedState;

    public SetupService(
        ILogger<SetupService> logger,
        IOptions<SupervisorConfiguration> config,
        ILicenseService licenseService,
        EclipseClassicDetector classicDetector,
        IWorkloadRegistry workloadRegistry)
    {
        _logger = logger;
        _config = config.Value;
        _licenseService = licenseService;
        _classicDetector = classicDetector;
        _workloadRegistry = workloadRegistry;
        _setupStateFile = Path.Combine(_config.StateDirectory, "setup-state.json");
        _setupCompleteMarker = Path.Combine(_config.StateDirectory, "setup-completed");
    }

    /// <summary>
    /// Check if setup has been completed
    /// </summary>
    public async Task<bool> IsSetupCompleteAsync()
    {
        // Check for setup complete marker file first (fast check)
        if (File.Exists(_setupCompleteMarker))
        {
            _logger.LogTrace("Setup complete marker found");
            return true;
        }

        // Check setup state file
        var state = await GetStateAsync();
        if (state.IsComplete)
        {
            // Rewrites the marker so later calls take the file-exists fast path even if the state
            // file is lost.
            _logger.LogTrace("Setup state marked complete, creating marker");
            await CreateSetupCompleteMarkerAsync();
            return true;
        }

        // Auto-complete only while still on the Welcome step
        if (state.CurrentStep == SetupStep.Welcome)
        {
            // Auto-completion needs both "eclipse-server" and "eclipse-agent" workloads, and every
            // registered workload out of Monitor mode; one Monitor workload keeps setup open.
            var workloads = _workloadRegistry.GetWorkloads().ToList();
            var hasServer = workloads.Any(w => w.Id == "eclipse-server");
            var hasAgent = workloads.Any(w => w.Id == "eclipse-agent");

            // Only auto-complete if server and agent workloads are configured (not fresh install)
            if (workloads.Any() && hasServer && hasAgent)
            {
                // Check if all existing Eclipse workloads have been promoted beyond Monitor mode
                var allProcessed = workloads.All(w => w.UpdateMode != WorkloadUpdateMode.Monitor);
                
                if (allProcessed)
                {
                    _logger.LogInformation("All workloads promoted beyond Monitor mode, auto-completing setup");
                    // This writes state and marker, so IsSetupCompleteAsync can change files on
                    // disk and move CurrentStep to Complete.
                    await CompleteSetupAsync();
                    return true;
                }
            }
        }

        _logger.LogTrace("Setup is not complete");
        return false;
    }

    /// <summary>
    /// Get detailed setup status
    /// </summary>
    public async Task<SetupStatus> GetStatusAsync()
    {
        // Must run before GetStateAsync: it may auto-complete and change the cached state, so the
        // status reflects the updated step and CompletedAt.
        var isComplete = await IsSetupCompleteAsync();
        var state = await GetStateAsync();
        var hasClassic = _classicDetector.IsClassicInstalled();

        return new SetupStatus
        {
            IsComplete = isComplete,
            CurrentStep = state.CurrentStep,
            CompletedAt = state.CompletedAt,
            HasExistingClassic = hasClassic,
            HasExistingPro = false
        };
    }

    /// <summary>
    /// Complete the setup process
    /// </summary>
    public async Task CompleteSetupAsync()
    {
        _logger.LogInformation("Completing setup process");

        // Loads through the cache, so any metadata already gathered is kept and only the
        // completion fields change.
        var state = await GetStateAsync();
        state.IsComplete = true;
        state.CompletedAt = DateTime.UtcNow;
        state.CurrentStep = SetupStep.Complete;

        // State is saved before the marker; a marker write failure is only logged, and the saved
        // IsComplete flag recreates the marker on the next check.
        await UpdateStateAsync(state);
        await CreateSetupCompleteMarkerAsync();

        _logger.LogInformation("Setup completed successfully");
    }

    /// <summary>
    /// Get current setup state
    /// </summary>
    public async Task<SetupState> GetStateAsync()
    {
        // Returns the same instance each time, so callers that change it change the cached state
        // even without calling UpdateStateAsync.
        if (_cachedState != null)
            return _cachedState;

        if (!File.Exists(_setupStateFile))
        {
            _logger.LogTrace("No setup state file found, creating new state");
            _cachedState = new SetupState();
            return _cachedState;
        }

        try
        {
            var json = await File.ReadAllTextAsync(_setupStateFile);
            // A JSON "null" document deserializes to null and is replaced by a fresh state.
            _cachedState = System.Text.Json.JsonSerializer.Deserialize<SetupState>(json) ?? new SetupState();
            return _cachedState;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error reading setup state file");
            // An unreadable or malformed file resets progress in memory; the file is left
            // untouched until the next UpdateStateAsync overwrites it.
            _cachedState = new SetupState();
            return _cachedState;
        }
    }

    /// <summary>
    /// Update setup state
    /// </summary>
    public async Task UpdateStateAsync(SetupState state)
    {
        try
        {
            // Cache is updated before the write, so after a failed save this instance still sees
            // the new state while the file holds the old one.
            _cachedState = state;

            // Ensure directory exists
            Directory.CreateDirectory(Path.GetDirectoryName(_setupStateFile)!);

            // Save to file
            var json = System.Text.Json.JsonSerializer.Serialize(state, new System.Text.Json.JsonSerializerOptions
            {
                WriteIndented = true
            });
            await File.WriteAllTextAsync(_setupStateFile, json);

            _logger.LogTrace("Setup state updated, current step: {Step}, metadata count: {Count}",
                state.CurrentStep, state.Metadata.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error saving setup state");
            // Save failures reach the caller, unlike marker failures, because losing state would
            // lose progress.
            throw;
        }
    }

    /// <summary>
    /// Create setup complete marker file
    /// </summary>
    private async Task CreateSetupCompleteMarkerAsync()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_setupCompleteMarker)!);
            // Only existence of the marker is checked; its UTC round-trip timestamp is
            // informational.
            await File.WriteAllTextAsync(_setupCompleteMarker, DateTime.UtcNow.ToString("O"));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating setup complete marker");
        }
    }
}
