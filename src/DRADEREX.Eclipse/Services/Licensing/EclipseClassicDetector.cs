/*
 * Locates an installed Eclipse Classic and reads facts about it from files in its install folder:
 * the license record in cont.dat, the version stamped on xllink.exe and the company name in
 * xlwin.ini. It also checks whether Classic processes are running. The folder is resolved once, on
 * first use of InstallPath, from the Agent's config file or a fixed default, and every file path
 * below is built from it. The file readers log and return null instead of throwing when a file is
 * missing or cannot be read.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using DRADEREX.Eclipse.Models.Licensing;
using DRADEREX.Eclipse.Utilities;
using Microsoft.Extensions.Logging;

namespace DRADEREX.Eclipse.Services.Licensing;

public class EclipseClassicDetector
{
    private const string DefaultInstallPath = @"C:\eclipse";

    // EclipseDirectory written by DRADEREX.Eclipse.Agent. Makes the detector location-agnostic.
    private static readonly string AgentConfigPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "DRADEREX Controls", "DRADEREX.Eclipse.Agent", "AgentConfig.json");

    private readonly ILogger<EclipseClassicDetector> _logger;
    /// <summary>
    /// Wrapping the lookup in Lazy defers reading AgentConfig.json until a caller first needs the
    /// folder. With Lazy's default thread-safe mode the lookup and its log line happen once, even
    /// under concurrent first calls.
    /// </summary>
    private readonly Lazy<string> _installPath;

    public EclipseClassicDetector(ILogger<EclipseClassicDetector> logger)
    {
        _logger = logger;
        _installPath = new Lazy<string>(ResolveInstallPath);
    }

    public string InstallPath => _installPath.Value;

    public bool IsClassicInstalled()
    {
        // Classic counts as installed when xllink.exe sits directly in the resolved folder; no
        // other file is checked.
        return File.Exists(Path.Combine(InstallPath, "xllink.exe"));
    }

    public async Task<ContDat?> DetectClassicLicenseAsync()
    {
        try
        {
            var contDatPath = Path.Combine(InstallPath, "cont.dat");
            _logger.LogDebug("Attempting to detect Eclipse Classic license from {Path}", contDatPath);

            if (!File.Exists(contDatPath))
            {
                _logger.LogDebug("cont.dat not found at {Path}", contDatPath);
                return null;
            }

            _logger.LogDebug("Reading cont.dat file");
            // On .NET Core, code page 1252 is only available after this provider is registered.
            // Without it, GetEncoding(1252) throws, and the catch below turns that into a null
            // result.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // Reading as Windows-1252 maps each byte of the file to exactly one character,
            // including bytes above 127, before the text is handed to the parser.
            var parsedString = await File.ReadAllTextAsync(contDatPath, Encoding.GetEncoding(1252));

            _logger.LogDebug("Read {Length} characters from cont.dat", parsedString.Length);

            var (success, contDat) = VfpHelpers.TryParse(parsedString);
            // A parser that reports success but yields no object is treated the same as a failed
            // parse.
            if (!success || contDat == null)
            {
                _logger.LogWarning("Failed to parse cont.dat file");
                return null;
            }

            // The values are trimmed only for the log; the returned record keeps any padding it
            // was parsed with.
            _logger.LogInformation(
                "Successfully detected Eclipse Classic license for {CompanyName}, Serial: {Serial}",
                contDat.V4Name?.Trim(),
                contDat.SerialNumber?.Trim());

            return contDat;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error detecting Eclipse Classic license");
            return null;
        }
    }

    public Version? GetInstalledVersion()
    {
        try
        {
            if (!IsClassicInstalled())
                return null;

            var xllinkPath = Path.Combine(InstallPath, "xllink.exe");
            var versionInfo = FileVersionInfo.GetVersionInfo(xllinkPath);

            if (Version.TryParse(versionInfo.FileVersion, out var version))
            {
                return version;
            }

            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting Eclipse Classic version");
            return null;
        }
    }

    /// <summary>
    /// Best-effort check whether DRADEREX Eclipse Classic is currently running, by process name.
    /// </summary>
    public bool IsClassicRunning()
    {
        // Names are given without ".exe" because GetProcessesByName matches process names that
        // way.
        string[] processNames = ["xllink", "xlcomm"];
        foreach (var name in processNames)
        {
            var processes = Process.GetProcessesByName(name);
            if (processes.Any())
            {
                // When the first name matches, its Process objects are disposed and the second
                // name is never queried.
                foreach (var process in processes) process.Dispose();
                return true;
            }
        }
        return false;
    }

    public string? GetCompanyName()
    {
        try
        {
            var xlwinPath = Path.Combine(InstallPath, "xlwin.ini");
            if (!File.Exists(xlwinPath))
                return null;

            foreach (var line in File.ReadLines(xlwinPath))
            {
                var trimmed = line.Trim();
                // The first line that starts with CompanyName (any case) and holds '=' wins,
                // whatever ini section it is in. A longer key such as "CompanyNameShort=" also
                // matches here.
                if (trimmed.StartsWith("CompanyName", StringComparison.OrdinalIgnoreCase)
                    && trimmed.Contains('='))
                {
                    // Everything after the first '=' is taken and trimmed, so "  CompanyName =
                    // Example Co " yields "Example Co". An empty value returns null at once,
                    // without checking later lines.
                    var value = trimmed[(trimmed.IndexOf('=') + 1)..].Trim();
                    return string.IsNullOrWhiteSpace(value) ? null : value;
                }
            }

            return null;
        }
        catch (Exception ex)
        {
            // Logged only at Debug, because a missing company name still leaves the caller with a
            // null result.
            _logger.LogDebug(ex, "Failed to read CompanyName from xlwin.ini");
            return null;
        }
    }

    private string ResolveInstallPath()
    {
        // The Agent's config names where Classic is installed. Falls back to the default
        // if the file isn't present or holds no EclipseDirectory.
        try
        {
            // The directory read from the file is returned as it stands, without checking that it
            // exists.
            if (File.Exists(AgentConfigPath))
            {
                var json = File.ReadAllText(AgentConfigPath);
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("EclipseDirectory", out var dirProperty))
                {
                    var dir = dirProperty.GetString();
                    if (!string.IsNullOrEmpty(dir))
                    {
                        _logger.LogInformation("Resolved Classic install path from AgentConfig.json: {Path}", dir);
                        return dir;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // A malformed JSON file, a root that is not an object or an EclipseDirectory that is
            // not a string all throw inside the try and end up here, which falls through to the
            // default.
            _logger.LogWarning(ex, "Failed to read EclipseDirectory from {Path}", AgentConfigPath);
        }

        _logger.LogDebug("Using default Classic install path: {Path}", DefaultInstallPath);
        return DefaultInstallPath;
    }
}
