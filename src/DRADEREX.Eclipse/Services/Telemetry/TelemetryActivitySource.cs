using System.Diagnostics;

namespace DRADEREX.Eclipse.Services.Telemetry;

/// <summary>
/// Activity source for distributed tracing in the Supervisor service.
/// </summary>
public static class TelemetryActivitySource
{
    /// <summary>
    /// Service name advertised in OpenTelemetry resource attributes for trace attribution.
    /// </summary>
    public const string ServiceName = "DRADEREX.Eclipse.Supervisor";

    /// <summary>
    /// All activity source names registered for OpenTelemetry tracing.
    /// </summary>
    public static string[] GetSourceNames()
    {
        // These names must match the ActivitySource names below, or the tracer provider will not
        // listen to a source and its activities will not be recorded.
        return
        [
            "DRADEREX.Eclipse.Supervisor.Workload",
            "DRADEREX.Eclipse.Supervisor.Update",
            "DRADEREX.Eclipse.Supervisor.Health",
            "DRADEREX.Eclipse.Supervisor.Error"
        ];
    }
    /// <summary>
    /// Each source is versioned with the assembly version, falling back to "1.0.0" when the
    /// assembly has none.
    /// </summary>
    public static readonly ActivitySource WorkloadOperations = new("DRADEREX.Eclipse.Supervisor.Workload",
        typeof(TelemetryActivitySource).Assembly.GetName().Version?.ToString() ?? "1.0.0");

    public static readonly ActivitySource UpdateOperations = new("DRADEREX.Eclipse.Supervisor.Update",
        typeof(TelemetryActivitySource).Assembly.GetName().Version?.ToString() ?? "1.0.0");

    public static readonly ActivitySource HealthOperations = new("DRADEREX.Eclipse.Supervisor.Health",
        typeof(TelemetryActivitySource).Assembly.GetName().Version?.ToString() ?? "1.0.0");

    public static readonly ActivitySource ErrorTracking = new("DRADEREX.Eclipse.Supervisor.Error",
        typeof(TelemetryActivitySource).Assembly.GetName().Version?.ToString() ?? "1.0.0");
}
