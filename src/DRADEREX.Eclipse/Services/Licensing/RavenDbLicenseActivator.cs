/*
 * Reconciles the RavenDB licence carried in the stored licence with the one the RavenDB server
 * runs. It skips when there is no RavenDB licence JSON or no RavenDB workload, then reads the
 * server's /license/status and compares its Id with the Id in the licence JSON. Only when they
 * differ, or the licence has no Id, does it post the JSON to /admin/license/activate. Every
 * outcome, including errors, comes back as a result object; only a cancellation the caller
 * requested is thrown.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using DRADEREX.Eclipse.Models;
using DRADEREX.Eclipse.Services.Telemetry;

namespace DRADEREX.Eclipse.Services.Licensing;

/// <summary>
/// Activates the RavenDB licence that the stored licence carries (<c>SupervisorConfig.RavenDbLicenseJson</c>)
/// on the RavenDB server that ServerConfig.json names, unless the server already runs that licence
/// (same <c>Id</c> in <c>/license/status</c>).
/// </summary>
public class RavenDbLicenseActivator : IRavenDbLicenseActivator
{
    /// <summary>
    /// Used when the server config is missing or its RavenUrl is null or blank.
    /// </summary>
    private const string DefaultRavenUrl = "http://localhost:58085";

    private readonly ILicenseService _licenseService;
    private readonly IWorkloadRegistry _workloadRegistry;
    private readonly IServerConfigReader _serverConfigReader;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<RavenDbLicenseActivator> _logger;

    public RavenDbLicenseActivator(
        ILicenseService licenseService,
        IWorkloadRegistry workloadRegistry,
        IServerConfigReader serverConfigReader,
        IHttpClientFactory httpClientFactory,
        ILogger<RavenDbLicenseActivator> logger)
    {
        _licenseService = licenseService;
        _workloadRegistry = workloadRegistry;
        _serverConfigReader = serverConfigReader;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    /// <summary>
    /// The workload check: a RavenDB workload must be registered.
    /// </summary>
    public async Task<RavenLicenseReconcileResult> EnsureLicenseAsync(bool skipWorkloadCheck = false, CancellationToken ct = default)
    {
        // A null at any step of this chain gives null, which ends in Skipped below.
        var licenseJson = (await _licenseService.GetLicenseInfoAsync())?.SupervisorConfig?.RavenDbLicenseJson;
        if (string.IsNullOrWhiteSpace(licenseJson))
            return Result(RavenLicenseReconcileOutcome.Skipped, "The licence carries no RavenDB licence.");
        // Callers that pass skipWorkloadCheck get activation even with no RavenDB workload in the
        // registry.
        if (!skipWorkloadCheck && !_workloadRegistry.GetWorkloads().Any(w => w.Type == WorkloadType.RavenDB))
            return Result(RavenLicenseReconcileOutcome.Skipped, "No RavenDB workload is registered.");

        try
        {
            // If the JSON has no Id, licenseId is null and the status comparison below is
            // bypassed, so the licence is always posted; malformed JSON throws and ends as Failed.
            var licenseId = JsonNode.Parse(licenseJson)?["Id"]?.GetValue<string>();
            var config = await _serverConfigReader.ReadServerConfigAsync();
            var ravenUrl = (string.IsNullOrWhiteSpace(config?.RavenUrl) ? DefaultRavenUrl : config!.RavenUrl).TrimEnd('/');
            using var client = _httpClientFactory.CreateClient("Download");

            // GetFromJsonAsync throws on a non-success status, so an unreachable or erroring
            // server ends as Failed before anything is posted.
            var status = await client.GetFromJsonAsync<JsonObject>($"{ravenUrl}/license/status", ct);
            if (licenseId != null && status?["Id"]?.GetValue<string>() == licenseId)
                return Result(RavenLicenseReconcileOutcome.AlreadyCurrent, $"RavenDB already runs licence {licenseId}.");

            using var response = await client.PostAsync($"{ravenUrl}/admin/license/activate",
                new StringContent(licenseJson, System.Text.Encoding.UTF8, "application/json"), ct);
            // The server's response body goes into the message so the refusal reason reaches the
            // caller.
            if (!response.IsSuccessStatusCode)
                return Result(RavenLicenseReconcileOutcome.Failed, $"RavenDB refused the licence: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync(ct)}");

            _logger.LogInformation("Activated RavenDB licence {LicenseId} on {RavenUrl}", licenseId, ravenUrl);
            return Result(RavenLicenseReconcileOutcome.Activated, $"Activated RavenDB licence {licenseId}.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // The filter lets an OperationCanceledException escape only when ct was cancelled; any
            // other cancellation, such as an HTTP timeout, is reported as Failed.
            _logger.LogWarning(ex, "Could not reconcile the RavenDB licence");
            return Result(RavenLicenseReconcileOutcome.Failed, ex.Message);
        }
    }

    private static RavenLicenseReconcileResult Result(RavenLicenseReconcileOutcome outcome, string message) =>
        new() { Outcome = outcome, Message = message };
}
