using DRADEREX.Eclipse.Models;

namespace DRADEREX.Eclipse.Services;

/// <summary>
/// Reads the installed version of a workload that the Supervisor does not host.
/// </summary>
public interface IExternalVersionDetector
{
    Task<string?> DetectVersionAsync(WorkloadDefinition workload, CancellationToken cancellationToken = default);
}

/// <summary>
/// Asks a RavenDB server for its version.
/// </summary>
public interface IRavenDbVersionChecker
{
    Task<string?> GetVersionAsync(string baseUrl, CancellationToken cancellationToken = default);
}

/// <summary>
/// Reads FullVersion from RavenDB's /build/version endpoint; null when it does not answer.
/// </summary>
public class RavenDbVersionChecker : IRavenDbVersionChecker
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<RavenDbVersionChecker> _logger;

    public RavenDbVersionChecker(IHttpClientFactory httpClientFactory, ILogger<RavenDbVersionChecker> logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    public async Task<string?> GetVersionAsync(string baseUrl, CancellationToken cancellationToken = default)
    {
        try
        {
            using var client = _httpClientFactory.CreateClient("HealthCheck");
            using var document = System.Text.Json.JsonDocument.Parse(
                await client.GetStringAsync($"{baseUrl.TrimEnd('/')}/build/version", cancellationToken));
            return document.RootElement.TryGetProperty("FullVersion", out var version) ? version.GetString() : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            _logger.LogDebug("RavenDB version not available at {BaseUrl}: {Message}", baseUrl, ex.Message);
            return null;
        }
    }
}
