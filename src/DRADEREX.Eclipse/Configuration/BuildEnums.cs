/*
 * Two choice sets: a demo behavior, and the restart strategy that RestartConfiguration defaults to
 * ExponentialBackoff.
 */
namespace DRADEREX.Eclipse.Configuration;

public enum DemoBehavior
{
    Demo,
    Training,
}

public enum RestartStrategy
{
    Fixed,
    ExponentialBackoff,
    CircuitBreaker,
}
