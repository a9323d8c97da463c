/*
 * Keeps the in-memory list of workload definitions and a dictionary of per-workload runtime state,
 * and writes the whole state dictionary to workload-state.json after each state change. State is
 * loaded once in the constructor with its process fields reset; definitions enter the list only
 * through RegisterWorkload, and edits to them are persisted through IWorkloadDefinitionService.
 * Health checks are handled in UpdateWorkloadStateAsync: when an update replaces LastHealthCheck,
 * ApplyHealthCheck recounts failures and may change an observed-only workload's status before the
 * file is saved.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using DRADEREX.Eclipse.Configuration;
using DRADEREX.Eclipse.Models;
using DRADEREX.Eclipse.Services.Setup;
using Microsoft.Extensions.Options;

namespace DRADEREX.Eclipse.Services;

/// <summary>
/// Holds the workload definitions in memory and their states, saved to workload-state.json in the
/// state directory. Each recorded health check sets the consecutive failure count, and moves an
/// observed-only workload between Running and Stopped. As the state repository it hands out and
/// saves the same state objects, so saved and live state never differ.
/// </summary>
public class WorkloadRegistry : IWorkloadRegistry, IWorkloadStateRepository
{
    /// <summary>
    /// Enums such as WorkloadStatus are written by name, which is also how LoadStates reads the
    /// file back.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly ILogger<WorkloadRegistry> _logger;
    private readonly IWorkloadDefinitionService _definitionService;
    private readonly string _stateFilePath;
    private readonly object _lock = new();
    /// <summary>
    /// Keeps two concurrent saves from interleaving on workload-state.json. It is separate from
    /// _lock, which is held only while serializing, so readers are not blocked during disk I/O.
    /// </summary>
    private readonly SemaphoreSlim _saveLock = new(1, 1);
    private readonly List<WorkloadDefinition> _workloads = new();
    private readonly Dictionary<string, WorkloadState> _states;

    public WorkloadRegistry(
        ILogger<WorkloadRegistry> logger,
        IOptions<SupervisorConfiguration> configuration,
        IWorkloadDefinitionService definitionService)
    {
        _logger = logger;
        _definitionService = definitionService;
        _stateFilePath = Path.Combine(configuration.Value.StateDirectory, "workload-state.json");
        _states = LoadStates();
    }

    public IReadOnlyList<WorkloadDefinition> GetWorkloads()
    {
        lock (_lock)
        {
            // Returns a copy so callers can enumerate while another thread registers a workload;
            // the definitions inside are the live objects.
            return _workloads.ToList();
        }
    }

    public WorkloadDefinition? GetWorkload(string workloadId)
    {
        lock (_lock)
        {
            return _workloads.FirstOrDefault(w => w.Id == workloadId);
        }
    }

    public WorkloadState GetWorkloadState(string workloadId)
    {
        lock (_lock)
        {
            // Returns the live state object; an unknown id gets an empty state that is stored but
            // not saved.
            return GetOrAddState(workloadId);
        }
    }

    public async Task UpdateWorkloadStateAsync(string workloadId, Action<WorkloadState> update, CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            var state = GetOrAddState(workloadId);
            var previousHealthCheck = state.LastHealthCheck;
            update(state);

            // Only a new LastHealthCheck object counts as a new check. An update that changes
            // fields of the existing object in place leaves the failure count and status alone.
            if (!ReferenceEquals(previousHealthCheck, state.LastHealthCheck))
            {
                ApplyHealthCheck(state, _workloads.FirstOrDefault(w => w.Id == workloadId));
            }
        }

        await SaveStateAsync();
    }

    public async Task SaveStateAsync()
    {
        await _saveLock.WaitAsync();
        try
        {
            string json;
            lock (_lock)
            {
                json = JsonSerializer.Serialize(_states, JsonOptions);
            }

            Directory.CreateDirectory(Path.GetDirectoryName(_stateFilePath)!);
            await File.WriteAllTextAsync(_stateFilePath, json);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // I/O and permission failures are logged and swallowed. The in-memory state stays
            // current, and the next save writes all of it again.
            _logger.LogWarning(ex, "Failed to save workload state to {Path}", _stateFilePath);
        }
        finally
        {
            _saveLock.Release();
        }
    }

    public Task<WorkloadState?> LoadWorkloadStateAsync(string workloadId) =>
        Task.FromResult<WorkloadState?>(GetWorkloadState(workloadId));

    public Task SaveWorkloadStateAsync(WorkloadState state, CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            // Replaces the stored object, so from now on the caller's instance is the live one
            // that other readers get.
            _states[state.WorkloadId] = state;
        }

        return SaveStateAsync();
    }

    public void RegisterWorkload(WorkloadDefinition definition)
    {
        lock (_lock)
        {
            // Registering an existing id again replaces the old definition and moves it to the end
            // of the list; its state is kept.
            _workloads.RemoveAll(w => w.Id == definition.Id);
            _workloads.Add(definition);
            GetOrAddState(definition.Id);
        }
    }

    public Task SaveWorkloadAsync(WorkloadDefinition definition) =>
        _definitionService.SaveWorkloadDefinitionAsync(definition);

    public async Task UpdateWorkloadDefinitionAsync(string workloadId, Action<WorkloadDefinition> update)
    {
        var definition = GetWorkload(workloadId)
            ?? throw new ArgumentException($"Workload '{workloadId}' not found");
        lock (_lock)
        {
            // Mutates the live definition object under the lock, then persists that same object.
            update(definition);
        }

        await _definitionService.SaveWorkloadDefinitionAsync(definition);
    }

    /// <summary>
    /// A healthy check clears the failure count, any other adds one. Only a workload the
    /// Supervisor neither runs nor controls as a service takes its status from the check.
    /// </summary>
    private static void ApplyHealthCheck(WorkloadState state, WorkloadDefinition? workload)
    {
        var check = state.LastHealthCheck;
        // For example, two earlier failures plus an unhealthy check give 3; any healthy check
        // resets the count to 0.
        state.ConsecutiveHealthCheckFailures = check.IsHealthy ? 0 : state.ConsecutiveHealthCheckFailures + 1;

        // An unknown workload id counts as not observed-only, so only its failure count changes.
        var observedOnly = workload != null
            && workload.UpdateMode != WorkloadUpdateMode.Hosted
            && string.IsNullOrEmpty(workload.ServiceName);
        if (!observedOnly)
        {
            return;
        }

        // A healthy check revives a Stopped or Failed workload, and a check whose HealthStatus
        // reads "Stopped" in any case stops a Running one. An unhealthy check with any other
        // status leaves a Running workload Running.
        if (check.IsHealthy && state.Status is WorkloadStatus.Stopped or WorkloadStatus.Failed)
        {
            state.Status = WorkloadStatus.Running;
        }
        else if (string.Equals(check.HealthStatus, "Stopped", StringComparison.OrdinalIgnoreCase) && state.Status == WorkloadStatus.Running)
        {
            state.Status = WorkloadStatus.Stopped;
        }
    }

    private WorkloadState GetOrAddState(string workloadId)
    {
        if (!_states.TryGetValue(workloadId, out var state))
        {
            state = new WorkloadState { WorkloadId = workloadId };
            _states[workloadId] = state;
        }

        return state;
    }

    /// <summary>
    /// Saved states keep versions and errors; the process fields described the previous run, so
    /// every workload starts out Stopped.
    /// </summary>
    private Dictionary<string, WorkloadState> LoadStates()
    {
        try
        {
            if (File.Exists(_stateFilePath))
            {
                // A missing file, or one holding the JSON literal null, falls through to an empty
                // dictionary.
                var states = JsonSerializer.Deserialize<Dictionary<string, WorkloadState>>(File.ReadAllText(_stateFilePath), JsonOptions);
                if (states != null)
                {
                    foreach (var state in states.Values)
                    {
                        state.Status = WorkloadStatus.Stopped;
                        state.ProcessId = null;
                        state.ConsecutiveHealthCheckFailures = 0;
                    }

                    return states;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            // A corrupt or unreadable file is logged, and the Supervisor starts with no saved
            // state.
            _logger.LogWarning(ex, "Failed to read workload state from {Path}", _stateFilePath);
        }

        return new Dictionary<string, WorkloadState>();
    }
}
