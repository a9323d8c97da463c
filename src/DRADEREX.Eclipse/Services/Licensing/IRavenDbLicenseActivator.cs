namespace DRADEREX.Eclipse.Services.Licensing;

/// <summary>
/// Keeps the RavenDB license in line with the current entitlement.
/// </summary>
public interface IRavenDbLicenseActivator
{
    /// <summary>
    /// Makes sure the active RavenDB license matches the current entitlement and
    /// uploads a new license when it has changed.
    /// </summary>
    /// <param name="skipWorkloadCheck">
    /// When true, skip the workload check entirely.
    /// </param>
    Task<RavenLicenseReconcileResult> EnsureLicenseAsync(bool skipWorkloadCheck = false, CancellationToken ct = default);
}

/// <summary>
/// Result of one license reconcile; Skipped and Failed both mean no new license was uploaded.
/// </summary>
public enum RavenLicenseReconcileOutcome
{
    AlreadyCurrent,
    Activated,
    Skipped,
    Failed
}

/// <summary>
/// What one reconcile did, and why.
/// </summary>
public class RavenLicenseReconcileResult
{
    public RavenLicenseReconcileOutcome Outcome { get; set; }
    public string Message { get; set; } = string.Empty;
}
