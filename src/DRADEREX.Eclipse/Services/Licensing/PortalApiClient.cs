/*
 * Wraps every call the Supervisor makes to the portal. Each method builds an absolute URI from the
 * configured base URL and takes a fresh named client from the factory. It then sends a GET or a
 * JSON POST, checks the status, and deserialises the answer with the shared options. Two status
 * checks are used: EnsureSuccess throws the plain status error, while the licence calls use
 * EnsureAcceptedAsync to pass on the portal's own refusal text. A missing or invalid base URL
 * throws InvalidOperationException before any request is sent.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using DRADEREX.Eclipse.Models;
using DRADEREX.Eclipse.Models.Licensing;
using DRADEREX.Eclipse.Models.Telemetry;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace DRADEREX.Eclipse.Services.Licensing;

/// <summary>
/// <see cref="IPortalApiClient"/> over HTTP. The portal's base URL is read from
/// <c>Supervisor:PortalBaseUrl</c> at each call, so a changed setting applies without a restart.
/// Answers are JSON with web defaults (camelCase, case-insensitive).
/// </summary>
public class PortalApiClient : IPortalApiClient
{
    /// <summary>
    /// Name of the <see cref="HttpClient"/> taken from the factory. It is deliberately not the
    /// default client, which is set up to call the Supervisor's own API with its key.
    /// </summary>
    public const string HttpClientName = "Portal";

    /// <summary>
    /// Configuration key holding the portal's base URL.
    /// </summary>
    public const string PortalBaseUrlKey = "Supervisor:PortalBaseUrl";

    /// <summary>
    /// The same options also serialise the bodies sent by the POST methods.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web);

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IConfiguration _configuration;
    private readonly ILogger<PortalApiClient> _logger;

    /// <summary>
    /// Creates the client.
    /// </summary>
    public PortalApiClient(IHttpClientFactory httpClientFactory, IConfiguration configuration, ILogger<PortalApiClient> logger)
    {
        _httpClientFactory = httpClientFactory;
        _configuration = configuration;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<ServiceVersions?> GetCurrentVersionsAsync()
    {
        // This call takes no cancellation token.
        var uri = BuildUri("api/versions");
        _logger.LogDebug("Fetching current versions from portal {Url}", uri);

        using var client = _httpClientFactory.CreateClient(HttpClientName);
        using var response = await client.GetAsync(uri);
        EnsureSuccess(response, uri);

        var versions = await response.Content.ReadFromJsonAsync<ServiceVersions>(_jsonOptions);
        // A null answer is logged and returned as null rather than thrown.
        if (versions == null)
            _logger.LogWarning("Portal {Url} returned no version information", uri);

        return versions;
    }

    /// <inheritdoc />
    public async Task<ReleaseNotesResponse> GetReleaseNotesAsync(string swModel, string sinceVersion)
    {
        // Null arguments are sent as empty values, and both are escaped so characters such as "&"
        // cannot split the query.
        var uri = BuildUri(
            $"api/release-notes?swModel={Uri.EscapeDataString(swModel ?? string.Empty)}" +
            $"&sinceVersion={Uri.EscapeDataString(sinceVersion ?? string.Empty)}");
        _logger.LogDebug("Fetching release notes for {SwModel} since {SinceVersion} from portal {Url}", swModel, sinceVersion, uri);

        using var client = _httpClientFactory.CreateClient(HttpClientName);
        using var response = await client.GetAsync(uri);
        EnsureSuccess(response, uri);

        var notes = await response.Content.ReadFromJsonAsync<ReleaseNotesResponse>(_jsonOptions) ?? new ReleaseNotesResponse();
        // A null list in the JSON would overwrite the initialiser; callers expect a list.
        notes.Releases ??= new List<ReleaseNoteEntry>();
        // An answer without a model takes the requested one.
        if (string.IsNullOrEmpty(notes.Model))
            notes.Model = swModel ?? string.Empty;

        _logger.LogDebug("Portal returned {Count} release notes for {SwModel} since {SinceVersion}", notes.Releases.Count, swModel, sinceVersion);
        return notes;
    }

    /// <inheritdoc />
    public async Task<PortalBuildInfo?> GetLatestBuildAsync(string packageName, string channel, CancellationToken cancellationToken = default)
    {
        // Throws before any request when the package name is null, empty or blank.
        ArgumentException.ThrowIfNullOrWhiteSpace(packageName);

        var relative = $"api/builds/{Uri.EscapeDataString(packageName)}";
        // A blank channel leaves the parameter out rather than sending it empty.
        if (!string.IsNullOrWhiteSpace(channel))
            relative += $"?channel={Uri.EscapeDataString(channel)}";
        var uri = BuildUri(relative);
        _logger.LogDebug("Fetching latest build of {PackageName} on channel {Channel} from portal {Url}", packageName, channel, uri);

        using var client = _httpClientFactory.CreateClient(HttpClientName);
        using var response = await client.GetAsync(uri, cancellationToken);
        // 404 means the portal has no such build and returns null; every other failure status
        // throws below.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            _logger.LogInformation("Portal has no build of {PackageName} on channel {Channel}", packageName, channel);
            return null;
        }

        EnsureSuccess(response, uri);

        var build = await response.Content.ReadFromJsonAsync<PortalBuildInfo>(_jsonOptions, cancellationToken);
        if (build == null)
        {
            _logger.LogWarning("Portal {Url} returned an empty build for {PackageName} on channel {Channel}", uri, packageName, channel);
            return null;
        }

        _logger.LogDebug("Portal's latest build of {PackageName} on channel {Channel} is {Version} (available: {Available})",
            packageName, channel, build.Version, build.Available);
        return build;
    }

    /// <inheritdoc />
    public async Task<LicenseInfoResponse> ValidateLicenseAsync(string licenseKey, CancellationToken cancellationToken = default)
    {
        var uri = BuildUri("api/license/validate");
        _logger.LogDebug("Validating a licence key with portal {Url}", uri);

        using var client = _httpClientFactory.CreateClient(HttpClientName);
        // Posts {"licenseKey": "..."}; a refusal throws with the portal's stated reason.
        using var response = await client.PostAsJsonAsync(uri, new { licenseKey }, _jsonOptions, cancellationToken);
        await EnsureAcceptedAsync(response, uri, cancellationToken);

        // A success with an empty body is treated as an error.
        return await response.Content.ReadFromJsonAsync<LicenseInfoResponse>(_jsonOptions, cancellationToken)
            ?? throw new HttpRequestException($"Portal {uri} returned no licence details");
    }

    /// <inheritdoc />
    public async Task<AvailableWorkloads> GetAvailableWorkloadsAsync(string licenseKey, CancellationToken cancellationToken = default)
    {
        var uri = BuildUri($"api/license/workloads?licenseKey={Uri.EscapeDataString(licenseKey)}");
        // Only the path is logged, keeping the licence key in the query string out of the log.
        _logger.LogDebug("Fetching the licence's workloads from portal {Url}", uri.GetLeftPart(UriPartial.Path));

        using var client = _httpClientFactory.CreateClient(HttpClientName);
        using var response = await client.GetAsync(uri, cancellationToken);
        await EnsureAcceptedAsync(response, uri, cancellationToken);

        // An empty answer becomes an empty AvailableWorkloads rather than null.
        return await response.Content.ReadFromJsonAsync<AvailableWorkloads>(_jsonOptions, cancellationToken) ?? new AvailableWorkloads();
    }

    // Status reports, diagnostics uploads and emergency access codes.

    /// <inheritdoc />
    public async Task SendStatusReportAsync(SupervisorStatusReport report, CancellationToken cancellationToken = default)
    {
        var uri = BuildUri("api/supervisor/status-report");
        using var client = _httpClientFactory.CreateClient(HttpClientName);
        using var response = await client.PostAsJsonAsync(uri, report, _jsonOptions, cancellationToken);
        // Only the status matters; the answer's body is not read.
        EnsureSuccess(response, uri);
    }

    /// <inheritdoc />
    public async Task UploadDiagnosticsAsync(Stream package, string fileName, CancellationToken cancellationToken = default)
    {
        var uri = BuildUri($"api/supervisor/diagnostics?fileName={Uri.EscapeDataString(fileName)}");
        using var client = _httpClientFactory.CreateClient(HttpClientName);
        // The caller's stream becomes the request body, labelled as a zip.
        using var content = new StreamContent(package);
        content.Headers.ContentType = new("application/zip");
        using var response = await client.PostAsync(uri, content, cancellationToken);
        EnsureSuccess(response, uri);
    }

    /// <inheritdoc />
    public async Task<EmergencyAccessResult> ValidateEmergencyAccessCodeAsync(string code, CancellationToken cancellationToken = default)
    {
        var uri = BuildUri("api/emergency-access/validate");
        using var client = _httpClientFactory.CreateClient(HttpClientName);
        // The machine name is sent with the code as the Supervisor's id.
        using var response = await client.PostAsJsonAsync(uri, new { code, supervisorId = Environment.MachineName }, _jsonOptions, cancellationToken);
        EnsureSuccess(response, uri);
        // An empty answer becomes a result carrying an error rather than null.
        return await response.Content.ReadFromJsonAsync<EmergencyAccessResult>(_jsonOptions, cancellationToken)
            ?? new EmergencyAccessResult { Error = "The portal gave no answer" };
    }

    /// <summary>
    /// Resolves a path (relative, without a leading slash) against the configured base URL. A
    /// base URL with a path, such as "https://host/portal", keeps its path.
    /// </summary>
    private Uri BuildUri(string relative)
    {
        // Whitespace-only values count as unset.
        var baseUrl = _configuration[PortalBaseUrlKey];
        if (string.IsNullOrWhiteSpace(baseUrl))
            throw new InvalidOperationException($"{PortalBaseUrlKey} is not set");

        if (!Uri.TryCreate(baseUrl.Trim().TrimEnd('/') + "/", UriKind.Absolute, out var baseUri) ||
            (baseUri.Scheme != Uri.UriSchemeHttp && baseUri.Scheme != Uri.UriSchemeHttps))
            throw new InvalidOperationException($"{PortalBaseUrlKey} is not an absolute http(s) URL: {baseUrl}");

        return new Uri(baseUri, relative);
    }

    /// <summary>
    /// Logs a non-success answer, then throws it as <see cref="HttpRequestException"/>.
    /// </summary>
    private void EnsureSuccess(HttpResponseMessage response, Uri uri)
    {
        if (!response.IsSuccessStatusCode)
            _logger.LogWarning("Portal {Url} answered {StatusCode}", uri, (int)response.StatusCode);

        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Throws a refusal as <see cref="HttpRequestException"/> whose message is the portal's reason
    /// (the "error" of its JSON answer), or its status when it gave none.
    /// </summary>
    private async Task EnsureAcceptedAsync(HttpResponseMessage response, Uri uri, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
            return;

        // Stays null when the body is not JSON, is not an object, or has no "error" property.
        string? reason = null;
        try
        {
            // A body that is not JSON throws JsonException, which the empty catch swallows so the
            // status text is used instead.
            using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            if (body.RootElement.ValueKind == JsonValueKind.Object && body.RootElement.TryGetProperty("error", out var error))
                reason = error.GetString();
        }
        catch (JsonException)
        {
        }

        // Only the path is logged, so a licence key in the query string stays out of the log.
        _logger.LogWarning("Portal {Url} answered {StatusCode}: {Reason}", uri.GetLeftPart(UriPartial.Path), (int)response.StatusCode, reason);
        // Without a reason the message reads e.g. "The portal answered 403 (Forbidden)"; the
        // status code travels with the exception for callers that branch on it.
        throw new HttpRequestException(reason ?? $"The portal answered {(int)response.StatusCode} ({response.ReasonPhrase})", null, response.StatusCode);
    }
}
