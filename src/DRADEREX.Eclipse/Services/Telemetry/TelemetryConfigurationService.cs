/*
 * Lazily loads an Azure Monitor connection string and a Raygun key from an embedded JSON resource,
 * once per instance, under double-checked locking. The first call to either getter does the load.
 * GetRaygunApiKey reaches it through GetAzureMonitorConnectionString. Every outcome, whether the
 * resource is missing, parsing fails or the load succeeds, marks the instance loaded, so a failed
 * load is never retried and the values stay null.
 */
using Microsoft.Extensions.Logging;
using System.Reflection;
using System.IO;
using System.Text.Json;

namespace DRADEREX.Eclipse.Services.Telemetry;

/// <summary>
/// Provides telemetry configuration data from the telemetry.config embedded resource.
/// </summary>
public class TelemetryConfigurationService : ITelemetryConfigurationService
{
    private readonly ILogger<TelemetryConfigurationService> _logger;
    private string? _connectionString;
    private string? _raygunApiKey;
    private bool _loaded;
    private readonly object _lock = new();

    private class TelemetryEmbeddedConfig
    {
        public string? AzureMonitorConnectionString { get; set; }
        public string? RaygunApiKey { get; set; }
    }

    public TelemetryConfigurationService(ILogger<TelemetryConfigurationService> logger)
    {
        _logger = logger;
    }

    public string? GetAzureMonitorConnectionString()
    {
        // This is the fast path, taken without the lock once loading has finished.
        if (_loaded)
        {
            return _connectionString;
        }

        lock (_lock)
        {
            // Checked again inside the lock because another thread may have completed the load
            // while this one waited.
            if (_loaded)
            {
                return _connectionString;
            }

            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                // This must equal the manifest resource name exactly. The warning below lists the
                // actual names to compare against.
                var resourceName = "DRADEREX.Eclipse.telemetry.config";

                using var stream = assembly.GetManifestResourceStream(resourceName);
                if (stream == null)
                {
                    _logger.LogWarning("Telemetry config embedded resource '{ResourceName}' not found. Available resources: {Resources}",
                        resourceName, string.Join(", ", assembly.GetManifestResourceNames()));
                    // The instance is marked loaded so later calls return null immediately instead
                    // of searching again.
                    _loaded = true;
                    return null;
                }

                using var reader = new StreamReader(stream);
                var jsonContent = reader.ReadToEnd();

                // The default options mean property names must match the class names exactly, since
                // matching is case-sensitive by default.
                var config = JsonSerializer.Deserialize<TelemetryEmbeddedConfig>(jsonContent);

                // JSON consisting only of null deserializes to a null config, which leaves both
                // values null.
                _connectionString = config?.AzureMonitorConnectionString;
                _raygunApiKey = config?.RaygunApiKey;

                if (!string.IsNullOrEmpty(_connectionString))
                {
                    _logger.LogInformation("Loaded Azure Monitor connection string from embedded resource");
                }

                if (!string.IsNullOrEmpty(_raygunApiKey))
                {
                    _logger.LogInformation("Loaded Raygun API key from embedded resource");
                }

                _loaded = true;
                return _connectionString;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to load telemetry configuration from embedded resource");
                // Any read or parse exception, such as malformed JSON, is logged once and then
                // treated like an absent resource.
                _loaded = true;
                return null;
            }
        }
    }

    public string? GetRaygunApiKey()
    {
        if (_loaded)
        {
            return _raygunApiKey;
        }

        // The return value is discarded. The call is made only to populate _raygunApiKey as a side
        // effect.
        GetAzureMonitorConnectionString();
        return _raygunApiKey;
    }
}
