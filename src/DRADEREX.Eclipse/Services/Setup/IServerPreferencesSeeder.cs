namespace DRADEREX.Eclipse.Services.Setup;

/// <summary>
/// Sets RavenDB-level server preferences. Used by the install flow of a
/// plant without Eclipse Classic to hide the in-product agent alerts.
/// </summary>
public interface IServerPreferencesSeeder
{
    /// <summary>
    /// Hides agent alerts on the RavenDB server, waiting up to
    /// <paramref name="timeout"/> for the server to be ready.
    /// </summary>
    /// <returns>
    /// True when the preference was applied; false otherwise — callers
    /// should log and continue.
    /// </returns>
    Task<bool> HideAgentAlertsAsync(TimeSpan timeout, CancellationToken ct);
}
