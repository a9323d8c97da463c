/*
 * Retries a RavenDB patch on the SystemPreferences document until it succeeds, the timeout passes
 * or the token is cancelled. Each attempt rereads the server config for the Raven URL and
 * database, falls back to localhost:58085 and Eclipse, and opens a fresh DocumentStore to send the
 * patch. A missing document or any exception is remembered as the last problem and retried after
 * five seconds. The first patch that finds the document returns true; otherwise the last problem
 * is logged and false is returned.
 */
using DRADEREX.Eclipse.Services.Telemetry;
using Raven.Client.Documents;
using Raven.Client.Documents.Operations;

namespace DRADEREX.Eclipse.Services.Setup;

/// <summary>
/// Hides the Agent Offline and Comm Offline alerts (<c>HideAgentOfflineAlert</c> and
/// <c>HideCommOfflineAlert</c>) in Eclipse Pro's RavenDB-backed SystemPreferences document
/// for a plant with no Eclipse Classic.
/// </summary>
public class ServerPreferencesSeeder : IServerPreferencesSeeder
{
    /// <summary>Id of the single SystemPreferences RavenDB document.</summary>
    private const string SystemPreferencesDocumentId = "SystemPreferences";

    /// <summary>
    /// Used when the server config is null or leaves the URL or database blank.
    /// </summary>
    private const string DefaultRavenUrl = "http://localhost:58085";
    private const string DefaultRavenDatabase = "Eclipse";

    /// <summary>Flips both offline-alert toggles to hidden in a single patch.</summary>
    private const string HideAgentAlertsScript =
        "this.HideAgentOfflineAlert = true; this.HideCommOfflineAlert = true;";

    /// <summary>
    /// Time between attempts.
    /// </summary>
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(5);

    private readonly IServerConfigReader _serverConfigReader;
    private readonly ILogger<ServerPreferencesSeeder> _logger;

    public ServerPreferencesSeeder(IServerConfigReader serverConfigReader, ILogger<ServerPreferencesSeeder> logger)
    {
        _serverConfigReader = serverConfigReader;
        _logger = logger;
    }

    /// <summary>
    /// Failed attempts never throw; the caller gets false. Example with a 12 s timeout: attempts
    /// run at about 0, 5 and 10 s, and after the third, now plus 5 s passes the deadline, so the
    /// loop stops.
    /// </summary>
    public async Task<bool> HideAgentAlertsAsync(TimeSpan timeout, CancellationToken ct)
    {
        var deadline = DateTime.UtcNow + timeout;
        string? lastProblem = null;

        while (!ct.IsCancellationRequested)
        {
            try
            {
                var config = await _serverConfigReader.ReadServerConfigAsync();
                var ravenUrl = string.IsNullOrWhiteSpace(config?.RavenUrl) ? DefaultRavenUrl : config!.RavenUrl;
                var database = string.IsNullOrWhiteSpace(config?.RavenDatabase) ? DefaultRavenDatabase : config!.RavenDatabase;

                // A new store per attempt picks up config changes. It is disposed when the try
                // block ends, before the delay.
                using var store = new DocumentStore { Urls = new[] { ravenUrl }, Database = database }.Initialize();

                // PatchOperation is a no-op (PatchStatus.DocumentDoesNotExist) when the
                // document is not there yet, so retry until Pro has populated it rather
                // than treating that as a failure.
                var status = await store.Operations.SendAsync(
                    new PatchOperation(SystemPreferencesDocumentId, null, new PatchRequest { Script = HideAgentAlertsScript }),
                    null,
                    ct);

                // Any status other than DocumentDoesNotExist counts as success.
                if (status != PatchStatus.DocumentDoesNotExist)
                {
                    _logger.LogInformation("Hid the Agent Offline and Comm Offline alerts in {Database} (no Eclipse Classic at this plant)", database);
                    return true;
                }

                lastProblem = $"SystemPreferences does not exist yet in {database}";
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                lastProblem = ex.Message;
            }

            // Stops instead of starting a delay that would end after the deadline.
            if (DateTime.UtcNow + RetryDelay > deadline)
                break;

            try
            {
                await Task.Delay(RetryDelay, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }

        _logger.LogWarning(
            "Could not hide the Agent Offline / Comm Offline alerts within {Timeout}: {Problem}. " +
            "Turn them off in Eclipse Pro System Preferences.", timeout, lastProblem ?? "cancelled");
        return false;
    }
}
