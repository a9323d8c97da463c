using DRADEREX.Eclipse.Models.Telemetry;

namespace DRADEREX.Eclipse.Services.Telemetry;

/// <summary>
/// Interface for Portal reporting service
/// </summary>
public interface IPortalReportingService
{
    /// <summary>
    /// Sends status report to Portal
    /// </summary>
    Task SendStatusReportAsync(CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Notifies Portal of immediate state change
    /// </summary>
    void NotifyStateChange(string workloadId);

    /// <summary>
    /// Add a significant event to track during next report
    /// </summary>
    void AddSignificantEvent(SignificantEvent evt);
}
