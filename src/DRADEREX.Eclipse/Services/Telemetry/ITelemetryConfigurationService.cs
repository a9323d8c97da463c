/*
 * Contract supplying the Azure Monitor connection string and Raygun API key.
 */
namespace DRADEREX.Eclipse.Services.Telemetry;

public interface ITelemetryConfigurationService
{
    string GetAzureMonitorConnectionString();
    string GetRaygunApiKey();
}
