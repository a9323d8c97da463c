using DRADEREX.Eclipse.Configuration;
using DRADEREX.Eclipse.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Text.Json;

namespace DRADEREX.Eclipse.Services.Setup;

/// <summary>
/// Service for managing workload definitions
/// </summary>
public class WorkloadDefinitionService : IWorkloadDefinitionService
{
    private readonly ILogger<WorkloadDefinitionService> _logger;
    private readonly string _stateDirectory;
    private readonly string _workloadsFilePath;
    /// <summary>
    /// One permit, so a load and a save never touch workloads.json at the same time. The lock is
    /// not reentrant, so code holding it must not call the public load or save methods.
    /// </summary>
    private readonly SemaphoreSlim _fileLock = new(1, 1);
    /// <summary>
    /// One permit around each load-change-save of a single definition, so two of them cannot
    /// both load the same list and each save away the other's change.
    /// </summary>
    private readonly SemaphoreSlim _updateLock = new(1, 1);

    // Set when the last load could not read or parse the file, so a single save does not write
    // over the definitions that the load could not see.
    private bool _loadFailed;
    private readonly IWorkloadDefaultsService _defaultsService;

    public WorkloadDefinitionService(
        ILogger<WorkloadDefinitionService> logger,
        IOptions<SupervisorConfiguration> configuration,
        IWorkloadDefaultsService defaultsService)
    {
        _logger = logger;
        _stateDirectory = configuration.Value.StateDirectory;
        _workloadsFilePath = Path.Combine(_stateDirectory, "workloads.json");
        _defaultsService = defaultsService;
    }

    /// <summary>
    /// Save workload definitions to persistent storage
    /// </summary>
    public async Task SaveWorkloadDefinitionsAsync(List<WorkloadDefinition> definitions)
    {
        // The lock is held for the whole rewrite. A concurrent load therefore never reads a
        // half-written file.
        await _fileLock.WaitAsync();
        try
        {
            _logger.LogInformation("Saving {Count} workload definitions", definitions.Count);
            
            // Ensure state directory exists
            Directory.CreateDirectory(_stateDirectory);

            // Create a copy of definitions without HealthCheck for known workloads
            // to ensure we always use the latest default values
            var sanitizedDefinitions = definitions.Select(def =>
            {
                // Create a deep copy using JSON serialization
                var jsonOptions = new JsonSerializerOptions
                {
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                };
                // The same camelCase and string-enum settings are used on load. Without them the
                // round-trip copy would lose enum names or property casing.
                jsonOptions.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter());
                var json = JsonSerializer.Serialize(def, jsonOptions);
                // The JSON round trip gives a separate object, so nulling fields below leaves the
                // caller's definitions untouched.
                var copy = JsonSerializer.Deserialize<WorkloadDefinition>(json, jsonOptions)!;

                // For known workloads, don't persist health check - always use defaults
                var knownWorkloads = new[] { "ravendb", "eclipse-server", "eclipse-agent" };
                // For these ids the health check is dropped on save and filled in from the
                // defaults service on the next load. Any edited health check for them is therefore
                // not kept.
                if (knownWorkloads.Contains(def.Id))
                {
                    copy.HealthCheck = null; 
                }

                // Don't save version detection for workloads with default configuration
                if (_defaultsService.IsDefaultVersionDetection(def.Id, def.VersionDetection))
                {
                    // Only a version detection equal to the default is dropped. A customised one
                    // is written out as is.
                    copy.VersionDetection = null;
                }

                return copy;
            }).ToList();

            // Serialize to JSON
            var options = new JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            };
            options.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter());
            var json = JsonSerializer.Serialize(sanitizedDefinitions, options);

            // Write to file
            await File.WriteAllTextAsync(_workloadsFilePath, json);

            _logger.LogInformation("Workload definitions saved successfully");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save workload definitions");
            throw;
        }
        finally
        {
            _fileLock.Release();
        }
    }

    /// <summary>
    /// Load workload definitions from persistent storage
    /// </summary>
    public async Task<List<WorkloadDefinition>> LoadWorkloadDefinitionsAsync()
    {
        await _fileLock.WaitAsync();
        try
        {
            _loadFailed = false;
            // A missing file is a normal first-run state and yields an empty list, not an error.
            if (!File.Exists(_workloadsFilePath))
            {
                _logger.LogInformation("No workload definitions file found");
                return new List<WorkloadDefinition>();
            }

            // Read from file
            var json = await File.ReadAllTextAsync(_workloadsFilePath);

            // Deserialize
            var options = new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            };
            options.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter());
            // A file holding JSON null deserializes to null and is treated as an empty list.
            var definitions = JsonSerializer.Deserialize<List<WorkloadDefinition>>(json, options)
                ?? new List<WorkloadDefinition>();

            // Apply defaults for workloads without health check configuration
            // This ensures new default values are applied even to persisted definitions
            foreach (var definition in definitions)
            {
                // Entries with a null or empty id get no defaults here and are removed after the
                // loop.
                if (string.IsNullOrEmpty(definition.Id))
                {
                    _logger.LogWarning("Skipping workload definition with empty ID");
                    continue;
                }

                // Only a missing health check is filled in. A stored one is kept even if the
                // defaults have since changed.
                if (definition.HealthCheck == null)
                {
                    var defaultHealthCheck = _defaultsService.GetDefaultHealthCheck(definition.Id);
                    if (defaultHealthCheck != null)
                    {
                        // The returned default object is assigned directly, not copied.
                        definition.HealthCheck = defaultHealthCheck;
                        _logger.LogInformation(
                            "Applied default health check for workload {WorkloadId}: Type={Type}, Endpoint={Endpoint}",
                            definition.Id, 
                            defaultHealthCheck.Type,
                            defaultHealthCheck.HttpEndpoint);
                    }
                    else
                    {
                        // Always set a default health check for unknown workloads
                        definition.HealthCheck = new HealthCheckConfig
                        {
                            Type = HealthCheckType.None,
                            IntervalSeconds = 10
                        };
                        // After this branch every loaded definition with an id has a non-null
                        // health check. Unknown ids get type None with a 10 second interval.
                        _logger.LogDebug(
                            "Set health check type to None for unknown workload {WorkloadId}",
                            definition.Id);
                    }
                }

                // Apply version detection defaults for known workloads
                if (definition.VersionDetection == null)
                {
                    // Unlike health checks, version detection stays null when the defaults service
                    // has nothing for the id.
                    var defaultVersionDetection = _defaultsService.GetDefaultVersionDetection(definition.Id);
                    if (defaultVersionDetection != null)
                    {
                        definition.VersionDetection = defaultVersionDetection;
                        _logger.LogDebug(
                            "Applied default version detection for workload {WorkloadId}",
                            definition.Id);
                    }
                }
           }

            // Remove any definitions with empty IDs
            definitions.RemoveAll(d => string.IsNullOrEmpty(d.Id));

            _logger.LogInformation("Loaded {Count} workload definitions", definitions.Count);
            return definitions;
        }
        catch (Exception ex)
        {
            // Any read or parse failure is logged and reported as an empty list; only a single save
            // tells a corrupt file from a missing one, through _loadFailed.
            _logger.LogError(ex, "Failed to load workload definitions");
            _loadFailed = true;
            return new List<WorkloadDefinition>();
        }
        finally
        {
            _fileLock.Release();
        }
    }

    /// <summary>
    /// Save a single workload definition
    /// </summary>
    public async Task SaveWorkloadDefinitionAsync(WorkloadDefinition definition)
    {
        // Load and save each take the file lock separately, so the file lock is free between
        // these two calls; the update lock holds the pair together.
        await _updateLock.WaitAsync();
        try
        {
        var definitions = await LoadWorkloadDefinitionsAsync();
        if (_loadFailed)
        {
            throw new InvalidOperationException($"Workload definitions in {_workloadsFilePath} could not be read; {definition.Id} was not saved");
        }
            
        // Replace or add the definition
        definitions.RemoveAll(d => d.Id == definition.Id);
        // A definition with the same id is removed first, so ids stay unique. The new or replaced
        // entry goes to the end of the list.
        definitions.Add(definition);

        await SaveWorkloadDefinitionsAsync(definitions);
        }
        finally
        {
            _updateLock.Release();
        }
    }

    /// <summary>
    /// Remove a workload definition
    /// </summary>
    public async Task RemoveWorkloadDefinitionAsync(string workloadId)
    {
        await _updateLock.WaitAsync();
        try
        {
        var definitions = await LoadWorkloadDefinitionsAsync();
        // Removing zero entries skips the save, so the file is left untouched.
        var removed = definitions.RemoveAll(d => d.Id == workloadId);
        
        if (removed > 0)
        {
            await SaveWorkloadDefinitionsAsync(definitions);
            _logger.LogInformation("Removed workload definition {WorkloadId}", workloadId);
        }
        }
        finally
        {
            _updateLock.Release();
        }
    }

    /// <summary>
    /// Check if a workload definition exists
    /// </summary>
    public async Task<bool> WorkloadExistsAsync(string workloadId)
    {
        var definitions = await LoadWorkloadDefinitionsAsync();
        return definitions.Any(d => d.Id == workloadId);
    }
}
