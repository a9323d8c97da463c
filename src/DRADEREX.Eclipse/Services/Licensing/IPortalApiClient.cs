using DRADEREX.Eclipse.Models;
using DRADEREX.Eclipse.Models.Licensing;
using DRADEREX.Eclipse.Models.Telemetry;

namespace DRADEREX.Eclipse.Services.Licensing;

/// <summary>
/// Client for the vendor portal's HTTP API: the current software versions, release notes and the
/// latest build of a package on a release channel, and the licence calls. The portal's address is the setting
/// <c>Supervisor:PortalBaseUrl</c>.
/// </summary>
public interface IPortalApiClient
{
    /// <summary>
    /// Gets the versions the portal currently offers for each software package.
    /// </summary>
    /// <returns>The portal's version list, or null when it answered with an empty body.</returns>
    /// <exception cref="HttpRequestException">The portal could not be reached or answered with a
    /// non-success status.</exception>
    Task<ServiceVersions?> GetCurrentVersionsAsync();

    /// <summary>
    /// Gets the release notes for a software model published after a given version.
    /// </summary>
    /// <param name="swModel">Software model whose notes are wanted.</param>
    /// <param name="sinceVersion">Only releases newer than this version are returned.</param>
    /// <returns>The releases (never null; empty when the portal has none).</returns>
    /// <exception cref="HttpRequestException">The portal could not be reached or answered with a
    /// non-success status.</exception>
    Task<ReleaseNotesResponse> GetReleaseNotesAsync(string swModel, string sinceVersion);

    /// <summary>
    /// Gets the newest build of a package on a release channel.
    /// </summary>
    /// <param name="packageName">Package id, for example the nupkg name without version.</param>
    /// <param name="channel">Release channel, for example "production".</param>
    /// <param name="cancellationToken">Cancels the request.</param>
    /// <returns>The build, or null when the portal has no build for the package and channel.</returns>
    /// <exception cref="HttpRequestException">The portal could not be reached or answered with a
    /// non-success status other than 404.</exception>
    Task<PortalBuildInfo?> GetLatestBuildAsync(string packageName, string channel, CancellationToken cancellationToken = default);

    /// <summary>
    /// Asks the portal to validate a licence key.
    /// </summary>
    /// <param name="licenseKey">The key as the user gave it, or a detected Classic serial.</param>
    /// <param name="cancellationToken">Cancels the request.</param>
    /// <returns>The licence's details as the portal holds them.</returns>
    /// <exception cref="HttpRequestException">The portal could not be reached or refused the key;
    /// the message is the portal's reason where it gave one.</exception>
    Task<LicenseInfoResponse> ValidateLicenseAsync(string licenseKey, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the workloads that a licence may install.
    /// </summary>
    /// <param name="licenseKey">The licence's key.</param>
    /// <param name="cancellationToken">Cancels the request.</param>
    /// <exception cref="HttpRequestException">The portal could not be reached or refused the key;
    /// the message is the portal's reason where it gave one.</exception>
    Task<AvailableWorkloads> GetAvailableWorkloadsAsync(string licenseKey, CancellationToken cancellationToken = default);

    // Status reports, diagnostics uploads and emergency access codes.

    /// <summary>
    /// Sends the Supervisor's status report.
    /// </summary>
    /// <exception cref="HttpRequestException">The portal could not be reached or answered with a
    /// non-success status.</exception>
    Task SendStatusReportAsync(SupervisorStatusReport report, CancellationToken cancellationToken = default);

    /// <summary>
    /// Uploads a diagnostics package (a zip) under the given file name.
    /// </summary>
    /// <exception cref="HttpRequestException">The portal could not be reached or answered with a
    /// non-success status.</exception>
    Task UploadDiagnosticsAsync(Stream package, string fileName, CancellationToken cancellationToken = default);

    /// <summary>
    /// Has the portal check an emergency access code.
    /// </summary>
    /// <returns>Whether the portal accepted the code, and its reason when it did not.</returns>
    /// <exception cref="HttpRequestException">The portal could not be reached or answered with a
    /// non-success status.</exception>
    Task<EmergencyAccessResult> ValidateEmergencyAccessCodeAsync(string code, CancellationToken cancellationToken = default);
}
