using System.Text.Json;
using DRADEREX.Eclipse.Configuration;
using Microsoft.Extensions.Options;

namespace DRADEREX.Eclipse.Services;

/// <summary>
/// Workload recovery pause state.
/// </summary>
public class RecoveryPauseState
{
    public bool RecoveryPaused { get; set; }
    /// <summary>
    /// A null expiry leaves no end time recorded in this state.
    /// </summary>
    public DateTime? RecoveryPauseExpiresAt { get; set; }
    public string RecoveryPauseReason { get; set; }
    public RecoveryPauseSource RecoveryPauseSource { get; set; }
    public DateTime? SetAt { get; set; }
    public string SetByUser { get; set; }
}

/// <summary>
/// Pause state in the shape reported to callers, with fields named differently from
/// RecoveryPauseState.
/// </summary>
public class RecoveryPauseInfo
{
    public bool IsPaused { get; set; }
    public DateTime? PausedUntil { get; set; }
    public string Reason { get; set; }
    public RecoveryPauseSource Source { get; set; }
    public DateTime? SetAt { get; set; }
    public string SetByUser { get; set; }
}

/// <summary>
/// Data for a change of the recovery pause state.
/// </summary>
public class RecoveryPauseChangedEventArgs : EventArgs
{
    public bool IsPaused { get; set; }
    public RecoveryPauseSource Source { get; set; }
    public string Reason { get; set; }
}

/// <summary>
/// Persisted form of the pause setting. It has no Source field, unlike the other pause types.
/// </summary>
public class RecoveryPauseConfig
{
    public bool IsPaused { get; set; }
    public DateTime? PausedUntil { get; set; }
    public string Reason { get; set; }
    public string SetByUser { get; set; }
    public DateTime? SetAt { get; set; }
}

/// <summary>
/// Who set a recovery pause: an operator here, the portal, or an upgrade in progress.
/// </summary>
public enum RecoveryPauseSource
{
    Local,
    Portal,
    Upgrade
}

/// <summary>
/// Pauses automatic workload recovery; while paused, restarts are skipped and counted.
/// </summary>
public interface IRecoveryPauseService
{
    event EventHandler<RecoveryPauseChangedEventArgs>? PauseStateChanged;

    /// <summary>
    /// True while a pause is set and its expiry, if any, has not passed.
    /// </summary>
    bool IsRecoveryPaused { get; }

    /// <summary>
    /// Restarts skipped since the pause was set.
    /// </summary>
    int RestartsSkipped { get; }

    RecoveryPauseInfo GetPauseInfo();

    Task SetLocalPauseAsync(bool isPaused, string? reason, DateTime? pausedUntil = null);

    void RecordSkippedRestart();
}

/// <summary>
/// Keeps the pause in recovery-pause.json in the state directory, so it survives a restart of the
/// Supervisor. An expired pause reads as not paused.
/// </summary>
public class RecoveryPauseService : IRecoveryPauseService
{
    private readonly ILogger<RecoveryPauseService> _logger;
    private readonly string _stateFilePath;
    private readonly object _lock = new();
    private RecoveryPauseState _state;
    private int _restartsSkipped;

    public RecoveryPauseService(ILogger<RecoveryPauseService> logger, IOptions<SupervisorConfiguration> configuration)
    {
        _logger = logger;
        _stateFilePath = Path.Combine(configuration.Value.StateDirectory, "recovery-pause.json");
        _state = File.Exists(_stateFilePath)
            ? JsonSerializer.Deserialize<RecoveryPauseState>(File.ReadAllText(_stateFilePath)) ?? new()
            : new();
    }

    public event EventHandler<RecoveryPauseChangedEventArgs>? PauseStateChanged;

    public bool IsRecoveryPaused
    {
        get
        {
            lock (_lock)
            {
                return _state.RecoveryPaused
                    && (_state.RecoveryPauseExpiresAt == null || _state.RecoveryPauseExpiresAt > DateTime.UtcNow);
            }
        }
    }

    public int RestartsSkipped => _restartsSkipped;

    public RecoveryPauseInfo GetPauseInfo()
    {
        var isPaused = IsRecoveryPaused;
        lock (_lock)
        {
            return new RecoveryPauseInfo
            {
                IsPaused = isPaused,
                PausedUntil = isPaused ? _state.RecoveryPauseExpiresAt : null,
                Reason = _state.RecoveryPauseReason,
                Source = _state.RecoveryPauseSource,
                SetAt = _state.SetAt,
                SetByUser = _state.SetByUser
            };
        }
    }

    public async Task SetLocalPauseAsync(bool isPaused, string? reason, DateTime? pausedUntil = null)
    {
        string json;
        lock (_lock)
        {
            _state = new RecoveryPauseState
            {
                RecoveryPaused = isPaused,
                RecoveryPauseExpiresAt = isPaused ? pausedUntil?.ToUniversalTime() : null,
                RecoveryPauseReason = reason ?? "",
                RecoveryPauseSource = RecoveryPauseSource.Local,
                SetAt = DateTime.UtcNow,
                SetByUser = Environment.UserName
            };
            _restartsSkipped = 0;
            json = JsonSerializer.Serialize(_state);
        }

        Directory.CreateDirectory(Path.GetDirectoryName(_stateFilePath)!);
        await File.WriteAllTextAsync(_stateFilePath, json);
        _logger.LogInformation("Recovery {Action} locally. Reason: {Reason}", isPaused ? "paused" : "resumed", reason);
        PauseStateChanged?.Invoke(this, new RecoveryPauseChangedEventArgs
        {
            IsPaused = isPaused,
            Source = RecoveryPauseSource.Local,
            Reason = reason ?? ""
        });
    }

    public void RecordSkippedRestart() => Interlocked.Increment(ref _restartsSkipped);
}
