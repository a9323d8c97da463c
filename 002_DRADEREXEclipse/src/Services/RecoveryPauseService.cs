using System.Text.Json;
using System.Text.Json.Serialization;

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
