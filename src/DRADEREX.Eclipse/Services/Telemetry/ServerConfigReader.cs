namespace DRADEREX.Eclipse.Services.Telemetry;

using Microsoft.Extensions.Logging;
using System.Text.Json;

/// <summary>
/// Server configuration DTO for reading ServerConfig.json
/// </summary>
public class ServerConfigData
{
    /// <summary>
    /// Unique server identifier
    /// </summary>
    public string? ServerId { get; set; }

    /// <summary>
    /// RavenDB server URL (e.g., http://localhost:8080)
    /// </summary>
    public string? RavenUrl { get; set; }

    /// <summary>
    /// RavenDB database name (e.g., Eclipse)
    /// </summary>
    public string? RavenDatabase { get; set; }
}

/// <summary>
/// Reads server telemetry configuration from ServerConfig.json file on disk.
/// </summary>
public class ServerConfigReader : IServerConfigReader
{
    private readonly ILogger<ServerConfigReader> _logger;
    private readonly string _serverConfigPath;

    public ServerConfigReader(ILogger<ServerConfigReader> logger)
    {
        _logger = logger;

        var commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        // The path is fixed at construction, so every read looks only in the machine-wide common
        // application data folder, never a per-user location.
        _serverConfigPath = Path.Combine(commonAppData, "DRADEREX Controls", "DRADEREX.Eclipse.Server", "ServerConfig.json");
    }

    /// <summary>
    /// Read ServerConfig.json from the known path within the common application data folder
    /// </summary>
    public async Task<ServerConfigData?> ReadServerConfigAsync()
    {
        // Any failure, including malformed JSON or a locked file, is logged as a warning and
        // yields null, so callers never see an exception from this method.
        try
        {
            if (File.Exists(_serverConfigPath))
            {
                _logger.LogTrace("Reading ServerConfig.json from {Path}", _serverConfigPath);

                var jsonContent = await File.ReadAllTextAsync(_serverConfigPath);
                // Case-insensitive matching lets "serverId" or "SERVERID" in the file bind to
                // ServerId.
                var config = JsonSerializer.Deserialize<ServerConfigData>(jsonContent, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

                // A file containing the JSON literal null deserializes to null and falls through
                // to the shared null return.
                if (config != null)
                {
                    _logger.LogDebug("Successfully read ServerConfig with ServerId: {ServerId}", config.ServerId);
                    return config;
                }
            }
            else
            {
                _logger.LogTrace("ServerConfig.json not found at {Path}", _serverConfigPath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read ServerConfig from {Path}", _serverConfigPath);
        }

        return null;
    }
}
