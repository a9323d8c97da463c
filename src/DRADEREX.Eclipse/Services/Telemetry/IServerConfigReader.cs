namespace DRADEREX.Eclipse.Services.Telemetry;

/// <summary>
/// Reads the Eclipse Server configuration from its ServerConfig.json
/// </summary>
public interface IServerConfigReader
{
    /// <summary>
    /// Read the server configuration from ServerConfig.json
    /// </summary>
    Task<ServerConfigData> ReadServerConfigAsync();
}
