namespace DRADEREX.Eclipse.Updates;

/// <summary>
/// How serious a compatibility issue of an update is.
/// </summary>
public enum CompatibilitySeverity
{
    /// <summary>
    /// Warning allows the update to go ahead; Error marks it as incompatible.
    /// </summary>
    Warning,
    Error
}
