namespace DRADEREX.Eclipse.Services;

/// <summary>
/// System information, the recorded workload events and the diagnostics package of the Supervisor.
/// </summary>
public interface IDiagnosticsService
{
    /// <summary>
    /// Measures this machine and the Supervisor's folders.
    /// </summary>
    Task<SystemInfo> GetSystemInfoAsync();

    /// <summary>
    /// The events of today and the <paramref name="days"/> - 1 days before, newest first, at most
    /// <paramref name="maxEvents"/>.
    /// </summary>
    Task<List<WorkloadEvent>> GetRecentEventsAsync(int days, int maxEvents);

    /// <summary>
    /// The events of one (UTC) day, oldest first.
    /// </summary>
    Task<List<WorkloadEvent>> GetEventsByDateAsync(DateTime date);

    /// <summary>
    /// Writes a zip of the system information, the settings and state files (redacted) and the
    /// Supervisor's logs to a temporary file and returns its path; the caller deletes it.
    /// </summary>
    Task<string> GenerateDiagnosticReportAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Generates the package and uploads it to the portal.
    /// </summary>
    Task<DiagnosticUploadResult> UploadDiagnosticPackageAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Outcome of a diagnostics upload; <see cref="FailureReason"/> says why it failed.
/// </summary>
public class DiagnosticUploadResult
{
    public bool Success { get; set; }
    public string? FailureReason { get; set; }
}
