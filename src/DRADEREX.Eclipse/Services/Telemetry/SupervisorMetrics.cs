/*
 * Publishes supervisor health metrics through one static Meter. RecordHealthCheck pushes each
 * check into counters and histograms, and RavenDB checks also go into instruments of their own.
 * The availability gauge is pulled by whatever listener collects the meter, and it reads the
 * registry that Initialize stores. Until Initialize has run, the gauge reports nothing.
 */
using System.Diagnostics.Metrics;
using DRADEREX.Eclipse.Models;

namespace DRADEREX.Eclipse.Services.Telemetry;

/// <summary>
/// OpenTelemetry metrics for the Supervisor service
/// </summary>
public static class SupervisorMetrics
{
    public const string MeterName = "DRADEREX.Eclipse.Supervisor.Metrics";

    /// <summary>
    /// This is declared before every instrument because static field initializers run in textual
    /// order. If it were moved below them, the Create calls would run against a null Meter.
    /// </summary>
    public static readonly Meter Meter = new(MeterName, "1.0.0");

    /// <summary>
    /// Counter for health check operations
    /// </summary>
    public static readonly Counter<long> HealthCheckCounter =
        Meter.CreateCounter<long>("supervisor.health_check.total", "count", "Total number of health checks performed");

    /// <summary>
    /// Histogram for health check response times
    /// </summary>
    public static readonly Histogram<double> HealthCheckDuration =
        Meter.CreateHistogram<double>("supervisor.health_check.duration", "ms", "Health check response time in milliseconds");

    /// <summary>
    /// This is process-wide shared state. A later Initialize call replaces the registry that the
    /// gauge callback reads.
    /// </summary>
    private static IWorkloadRegistry? _workloadRegistry;

    public static void Initialize(IWorkloadRegistry workloadRegistry)
    {
        _workloadRegistry = workloadRegistry;
    }

    /// <summary>
    /// Observable gauge for workload availability
    /// </summary>
    public static readonly ObservableGauge<int> WorkloadAvailability =
        Meter.CreateObservableGauge("supervisor.workload.availability",
            GetWorkloadAvailability,
            "gauge",
            "Current availability status of workloads (1 = available, 0 = unavailable)");

    /// <summary>
    /// Counter for RavenDB availability checks
    /// </summary>
    public static readonly Counter<long> RavenDbAvailabilityCounter =
        Meter.CreateCounter<long>("supervisor.ravendb.availability.total", "count", "Total number of RavenDB availability checks");

    /// <summary>
    /// Histogram for RavenDB health check response times
    /// </summary>
    public static readonly Histogram<double> RavenDbResponseTime =
        Meter.CreateHistogram<double>("supervisor.ravendb.response_time", "ms", "RavenDB health check response time in milliseconds");

    /// <summary>
    /// Record a health check metric
    /// </summary>
    public static void RecordHealthCheck(string workloadId, bool isHealthy, double responseTimeMs, string healthCheckType)
    {
        // The counter and histogram share one tag set, so counts and durations can be sliced
        // together. For example, RecordHealthCheck("api", false, 12.5, "http") adds 1 and records
        // 12.5 under workload=api, status=failure, check_type=http.
        var tags = new KeyValuePair<string, object?>[]
        {
            new("workload", workloadId),
            new("status", isHealthy ? "success" : "failure"),
            new("check_type", healthCheckType)
        };

        HealthCheckCounter.Add(1, tags);
        HealthCheckDuration.Record(responseTimeMs, tags);

        // The match is exact and case-sensitive. A matching check is counted twice: once above,
        // and once here tagged only up or down.
        if (workloadId == "ravendb")
        {
            var ravenTags = new KeyValuePair<string, object?>[]
            {
                new("status", isHealthy ? "up" : "down")
            };

            RavenDbAvailabilityCounter.Add(1, ravenTags);
            RavenDbResponseTime.Record(responseTimeMs, ravenTags);
        }
    }

    /// <summary>
    /// Get current workload availability metrics
    /// </summary>
    private static IEnumerable<Measurement<int>> GetWorkloadAvailability()
    {
        // The registry is not set yet, so the collection returns an empty set instead of failing.
        if (_workloadRegistry == null)
            yield break;

        foreach (var workload in _workloadRegistry.GetWorkloads())
        {
            var state = _workloadRegistry.GetWorkloadState(workload.Id);
            // A null LastHealthCheck makes the comparison false, so a Running workload that has
            // not been checked yet reports 0.
            var isAvailable = state.Status == WorkloadStatus.Running && state.LastHealthCheck?.IsHealthy == true;

            // Each workload gets one measurement, tagged with its id.
            yield return new Measurement<int>(isAvailable ? 1 : 0, new KeyValuePair<string, object?>("workload", workload.Id));
        }
    }
}
