/*
 * Settings for OpenTelemetry export: an optional OTLP endpoint or Azure Monitor connection string
 * as targets, a sample rate, extra headers, and export interval and batching limits.
 */
using System.Collections.Generic;

namespace DRADEREX.Eclipse.Configuration;

public class OpenTelemetryConfiguration
{
    public bool Enabled { get; set; } = true;
    public string ServiceName { get; set; } = "eclipse-supervisor";
    public string Environment { get; set; } = "production";

    public string? OtlpEndpoint { get; set; }
    public string? AzureMonitorConnectionString { get; set; }
    public double SampleRate { get; set; } = 1.0;
    /// <summary>
    /// Headers starts as an empty dictionary rather than null.
    /// </summary>
    public Dictionary<string, string> Headers { get; set; } = new();
    public int ExportIntervalSeconds { get; set; } = 30;
    public int MaxQueueSize { get; set; } = 2048;
    /// <summary>
    /// The default batch size of 512 is below the default queue size of 2048.
    /// </summary>
    public int MaxExportBatchSize { get; set; } = 512;
    public bool UseInsecureConnection { get; set; } = false;
}
