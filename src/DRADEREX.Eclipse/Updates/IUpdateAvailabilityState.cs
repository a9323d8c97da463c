namespace DRADEREX.Eclipse.Updates;

/// <summary>
/// Count of workloads that currently have an update available.
/// </summary>
public interface IUpdateAvailabilityState
{
    /// <summary>Workloads with an update currently available (0 = none).</summary>
    int AvailableCount { get; }

    /// <summary>Raised when <see cref="AvailableCount"/> changes.</summary>
    event Action? Changed;

    /// <summary>Sets the number of workloads with an update available.</summary>
    void SetCount(int count);
}
