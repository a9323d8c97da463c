namespace DRADEREX.Eclipse.Services.Telemetry;

/// <summary>
/// Reads server configuration from RavenDB settings.json files
/// </summary>
public interface IServerConfigReader
{
    /// <summary>
    /// Read server configuration from settings.json files
    /// </summary>
    Task<ServerConfigData> ReadServerConfigAsync();
}
