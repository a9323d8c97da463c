/*
 * Three outcomes for a restricted build: entitled, not entitled, or unavailable.
 */
namespace DRADEREX.Eclipse.Models.Licensing;

public enum RestrictedBuildStatus
{
    Entitled,

    NotEntitled,

    Unavailable,
}
