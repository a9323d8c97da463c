namespace DRADEREX.Eclipse.Services.Demo;

/// <summary>
/// Demo mode phase for controlling what operations are available.
/// </summary>
public enum DemoPhase
{
    /// <summary>
    /// Demo is not running. All operations available.
    /// </summary>
    Idle,

    /// <summary>
    /// First run, updating components. Hold buttons until complete.
    /// </summary>
    Initializing,

    /// <summary>
    /// All healthy, services running. Can use Crash simulation.
    /// </summary>
    Running,

    /// <summary>
    /// Waiting for external update trigger.
    /// </summary>
    WatchingForUpdates,

    /// <summary>
    /// Processing update. Hold buttons until complete.
    /// </summary>
    Updating,

    /// <summary>
    /// Demo encountered a non-recoverable error.
    /// </summary>
    Error
}
