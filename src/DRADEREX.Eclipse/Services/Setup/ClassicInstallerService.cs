/*
 * Installs Eclipse Classic from a zip package. ApplyInitialUpdateAsync picks a download URL (the
 * license's override, else the portal's latest package), streams the zip to a temp file, extracts
 * it over C:\eclipse\, then writes cont.dat and xlwin.ini from the license. Every step reports
 * through Report on one 0–100 scale: download 0–40, extraction 42–70, license files 72–86, done
 * 100. A failing step is rethrown as an InvalidOperationException that names the step. The
 * optional activity log records the same phases and is closed with success or failure.
 */
using System.IO.Compression;
using System.Text;
using DRADEREX.Eclipse.Models.Licensing;
using DRADEREX.Eclipse.Models.Telemetry;
using DRADEREX.Eclipse.Services.Licensing;
using DRADEREX.Eclipse.Services.Telemetry;
using DRADEREX.Eclipse.Utilities;

namespace DRADEREX.Eclipse.Services.Setup;

public class ClassicInstallerService : IClassicInstallerService
{
    /// <summary>
    /// Fixed install root. The two files below live inside it, so they can be written only after
    /// extraction has created the folder.
    /// </summary>
    private const string ClassicInstallPath = @"C:\eclipse\";
    private const string ContDatPath = @"C:\eclipse\cont.dat";
    private const string XlWinIniPath = @"C:\eclipse\xlwin.ini";

    private readonly IPortalApiClient _portalApiClient;
    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Optional. Every use goes through ?., so the installer runs with no activity log registered,
    /// and then activity is null as well.
    /// </summary>
    private readonly IActivityLogService? _activityLog;
    private readonly ILogger<ClassicInstallerService> _logger;

    public ClassicInstallerService(
        IPortalApiClient portalApiClient,
        IHttpClientFactory httpClientFactory,
        ILogger<ClassicInstallerService> logger,
        IActivityLogService? activityLog = null)
    {
        _portalApiClient = portalApiClient;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
        _activityLog = activityLog;
    }

    public async Task ApplyInitialUpdateAsync(LicenseInfo licenseInfo, IProgress<ClassicInstallProgress> progress, CancellationToken ct = default)
    {
        var activity = _activityLog?.StartActivity(
            ActivityType.Install,
            "eclipse-classic",
            "Eclipse Classic",
            null,
            null);

        try
        {
            Report(progress, "Downloading", 0, "Fetching latest Eclipse Classic version from portal...");

            // Resolve download URL from portal, or use portal-provided override
            _activityLog?.Log(activity?.ActivityId, ActivityLogSeverity.Info, "Fetching download URL from portal", phase: "Downloading");
            // A non-empty override skips the portal call entirely, so on this path ToVersion is
            // never set.
            string? downloadUrl = licenseInfo.OverrideClassicUpdateUrl;
            if (!string.IsNullOrEmpty(downloadUrl))
            {
                _logger.LogInformation("Using override Classic update URL from portal: {Url}", downloadUrl);
                _activityLog?.Log(activity?.ActivityId, ActivityLogSeverity.Info, "Using override Classic update URL from portal", phase: "Downloading");
            }
            else
            {
                ServiceVersions versions;
                try
                {
                    versions = await _portalApiClient.GetCurrentVersionsAsync();
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException($"Failed to fetch version information from portal: {ex.Message}", ex);
                }

                downloadUrl = versions.EclipseClassic?.Latest?.PackageUrl;
                if (string.IsNullOrEmpty(downloadUrl))
                {
                    throw new InvalidOperationException("Portal did not return an Eclipse Classic download URL.");
                }

                // ToVersion is recorded only when the portal supplied a version alongside the URL.
                if (activity != null && versions.EclipseClassic?.Latest?.Version != null)
                    activity.ToVersion = versions.EclipseClassic.Latest.Version.ToString();
            }

            _logger.LogInformation("Downloading Eclipse Classic from {Url}", downloadUrl);
            _activityLog?.Log(activity?.ActivityId, ActivityLogSeverity.Info, "Downloading package", phase: "Downloading");

            // The name is fixed, so FileMode.Create in DownloadFileAsync overwrites any file left
            // from an earlier run.
            var tempZip = Path.Combine(Path.GetTempPath(), "classic-update.zip");

            try
            {
                await DownloadFileAsync(downloadUrl, tempZip, progress, ct);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Download failed: {ex.Message}", ex);
            }

            Report(progress, "Downloading", 40, "Download complete.");

            Report(progress, "Extracting", 42, "Extracting to C:\\eclipse\\...");
            _activityLog?.Log(activity?.ActivityId, ActivityLogSeverity.Info, $"Extracting to {ClassicInstallPath}", phase: "Extracting");

            try
            {
                Directory.CreateDirectory(ClassicInstallPath);
                // overwriteFiles replaces files of the same name. Files already in C:\eclipse that
                // the zip lacks are left in place.
                ZipFile.ExtractToDirectory(tempZip, ClassicInstallPath, overwriteFiles: true);
                _logger.LogInformation("Extracted Eclipse Classic to {Path}", ClassicInstallPath);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Extraction failed: {ex.Message}", ex);
            }
            finally
            {
                // Cleanup runs whether extraction succeeded or not. A delete failure is swallowed
                // so it cannot replace the extraction result or exception.
                try { File.Delete(tempZip); } catch { }
            }

            Report(progress, "Extracting", 70, "Extraction complete.");

            Report(progress, "WritingLicense", 72, "Writing license file (cont.dat)...");
            _activityLog?.Log(activity?.ActivityId, ActivityLogSeverity.Info, "Writing license files", phase: "WritingLicense");

            try
            {
                // A null company or serial becomes an empty string, which PadRight then fills to
                // full width with spaces.
                await WriteContDatAsync(licenseInfo.CompanyName ?? "", licenseInfo.SerialNumber ?? "");
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to write cont.dat: {ex.Message}", ex);
            }

            Report(progress, "WritingLicense", 86, "Writing configuration file (xlwin.ini)...");

            try
            {
                await WriteXlWinIniAsync(licenseInfo);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to write xlwin.ini: {ex.Message}", ex);
            }

            Report(progress, "Done", 100, "Eclipse Classic installation complete.");
            _logger.LogInformation("Eclipse Classic initial update applied successfully for {Company}", licenseInfo.CompanyName);
            _activityLog?.CompleteActivity(activity?.ActivityId, success: true);
        }
        catch (Exception)
        {
            // Marks the activity failed with a generic message, then rethrows so callers still see
            // the step-specific exception.
            _activityLog?.CompleteActivity(activity?.ActivityId, success: false, errorMessage: "Eclipse Classic installation failed");
            throw;
        }
    }

    /// <summary>
    /// Streams the body to disk in 81920-byte chunks instead of buffering it. ResponseHeadersRead
    /// lets reading start as soon as headers arrive. EnsureSuccessStatusCode throws on a non-2xx
    /// status before the target file is created.
    /// </summary>
    private async Task DownloadFileAsync(string url, string targetPath, IProgress<ClassicInstallProgress> progress, CancellationToken ct)
    {
        var httpClient = _httpClientFactory.CreateClient();
        using var response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();

        // Is -1 when the server sends no Content-Length, and then no per-chunk progress is
        // reported.
        var totalBytes = response.Content.Headers.ContentLength ?? -1L;
        using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var fileStream = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);

        var buffer = new byte[81920];
        int read;
        long downloaded = 0;

        while ((read = await stream.ReadAsync(buffer, ct)) > 0)
        {
            await fileStream.WriteAsync(buffer.AsMemory(0, read), ct);
            downloaded += read;

            if (totalBytes > 0)
            {
                // Maps bytes to 0–38 and adds 2, so progress runs from 2 to 40. Example: 5,000,000
                // of 10,000,000 bytes gives 5,000,000*38/10,000,000 = 19, reported as 21%.
                // Multiplying before dividing, in long, keeps the integer result exact.
                var pct = (int)(downloaded * 38 / totalBytes);
                Report(progress, "Downloading", 2 + pct, $"Downloading... {downloaded / 1024:N0} KB / {totalBytes / 1024:N0} KB");
            }
        }
    }

    /// <summary>
    /// Builds the labelled fixed-width record, passes it through VfpHelpers.Encrypt and writes the
    /// result as Windows-1252 text. PadRight only pads, so a name over 30 characters or a serial
    /// over 18 is kept whole and lengthens the record.
    /// </summary>
    private static async Task WriteContDatAsync(string companyName, string serialNumber)
    {
        // V4 format: NAME(30) + SERIALNBR(18) + MULTIUCODE(12) = 60 chars, left-justified, space-padded
        var plaintext = "V4NAME" + companyName.PadRight(30) + "SERIALNBR" + serialNumber.PadRight(18) + "MULTIUCODE" + "".PadRight(12);
        var encrypted = VfpHelpers.Encrypt(plaintext);

        // Code page 1252 is not built into .NET Core, so the code-pages provider must be
        // registered before GetEncoding(1252) can return it.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        var lat1 = System.Text.Encoding.GetEncoding(1252);
        await File.WriteAllTextAsync(ContDatPath, encrypted, lat1);
    }

    /// <summary>
    /// Writes a two-section INI: [XLCommon] holds the serial passed through VfpHelpers.Encrypt, and
    /// [User] names this machine as Master. It is written as ASCII, so each non-ASCII character
    /// becomes '?'.
    /// </summary>
    private static async Task WriteXlWinIniAsync(LicenseInfo licenseInfo)
    {
        var encryptedSerial = VfpHelpers.Encrypt(licenseInfo.SerialNumber ?? "");

        var sb = new StringBuilder();
        sb.AppendLine("[XLCommon]");
        sb.AppendLine($"CurSKey ={encryptedSerial}");
        sb.AppendLine("[User]");
        sb.AppendLine($"Master ={Environment.MachineName} # installer");

        await File.WriteAllTextAsync(XlWinIniPath, sb.ToString(), System.Text.Encoding.ASCII);
    }

    /// <summary>
    /// Sends one new snapshot per call. progress is dereferenced directly, so callers must pass a
    /// non-null reporter.
    /// </summary>
    private static void Report(IProgress<ClassicInstallProgress> progress, string phase, int pct, string message)
    {
        progress.Report(new ClassicInstallProgress { Phase = phase, PercentComplete = pct, Message = message });
    }
}

/// <summary>
/// One progress snapshot. Phase is Downloading, Extracting, WritingLicense or Done as sent by
/// ClassicInstallerService, and PercentComplete is on a 0–100 scale.
/// </summary>
public class ClassicInstallProgress
{
    public string Phase { get; set; } = "";
    public int PercentComplete { get; set; }
    public string Message { get; set; }
}
