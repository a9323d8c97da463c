/*
 * Detects the installed version of an externally managed workload using one of five configured
 * strategies: text or binary file, registry value, command output, file timestamp or HTTP
 * endpoint. DetectVersionAsync is the only public entry point. It picks a private strategy from
 * the detection type and hands the raw text to SemanticVersion for normalization. Most strategies
 * apply an optional regex, where the first capture group is preferred over the whole match. HTTP
 * detection has its own routes: RavenDB workloads go to the injected checker, and two fixed
 * workload ids fall back to the file version of the executable on disk.
 */
using DRADEREX.Eclipse.Models;
using DRADEREX.Eclipse.Updates;
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Win32;

namespace DRADEREX.Eclipse.Services;

/// <summary>
/// Holds no mutable state beyond its two injected dependencies. Each HTTP probe creates and
/// disposes its own HttpClient.
/// </summary>
public class ExternalVersionDetector : IExternalVersionDetector
{
    private readonly ILogger<ExternalVersionDetector> _logger;
    /// <summary>
    /// Used only by the RavenDB branch of HTTP detection.
    /// </summary>
    private readonly IRavenDbVersionChecker _ravenDbVersionChecker;

    public ExternalVersionDetector(
        ILogger<ExternalVersionDetector> logger,
        IRavenDbVersionChecker ravenDbVersionChecker)
    {
        _logger = logger;
        _ravenDbVersionChecker = ravenDbVersionChecker;
    }

    /// <summary>
    /// Hosted mode is checked before configuration, so a hosted workload yields null even when it
    /// has a detection config. Any exception from a strategy is logged as a warning and turned into
    /// null. This includes OperationCanceledException, since it derives from Exception, so callers
    /// never see a throw from here.
    /// </summary>
    public async Task<string?> DetectVersionAsync(WorkloadDefinition workload, CancellationToken cancellationToken = default)
    {
        if (workload.UpdateMode == WorkloadUpdateMode.Hosted)
        {
            _logger.LogDebug("Workload {WorkloadId} is hosted, skipping external version detection", workload.Id);
            return null;
        }

        if (workload.VersionDetection == null)
        {
            _logger.LogDebug("Workload {WorkloadId} has no version detection configuration", workload.Id);
            return null;
        }

        try
        {
            // Registry and FileDate run synchronously inside this async method. An unrecognized
            // detection type gives null, which the final return passes on as null.
            var raw = workload.VersionDetection.Type switch
            {
                VersionDetectionType.File => await DetectFromFileAsync(workload.VersionDetection, cancellationToken),
                VersionDetectionType.Registry => DetectFromRegistry(workload.VersionDetection),
                VersionDetectionType.Command => await DetectFromCommandAsync(workload.VersionDetection, cancellationToken),
                VersionDetectionType.FileDate => DetectFromFileDate(workload),
                VersionDetectionType.Http => await DetectFromHttpAsync(workload, cancellationToken),
                _ => null
            };

            // Normalize at the source so the stored/broadcast value has a single shape.
            if (!string.IsNullOrWhiteSpace(raw)
                && SemanticVersion.TryParse(raw, out var semver)
                && semver != null)
            {
                // When the canonical text differs from the raw text, both are logged at debug. The
                // canonical form is what callers receive.
                var canonical = semver.ToString();
                if (!string.Equals(canonical, raw, StringComparison.Ordinal))
                {
                    _logger.LogDebug("Normalized detected version {Raw} -> {Canonical} for workload {WorkloadId}",
                        raw, canonical, workload.Id);
                }
                return canonical;
            }

            // Text that is not a semantic version, such as a file-date token, is returned
            // unchanged rather than dropped; empty text is no version.
            return string.IsNullOrWhiteSpace(raw) ? null : raw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to detect version for workload {WorkloadId}", workload.Id);
            return null;
        }
    }

    /// <summary>
    /// Returns a string, or null when the path is missing, the file is absent or a binary has no
    /// FileVersion resource. A binary with a pattern is read as text, like any other file.
    /// </summary>
    private async Task<string?> DetectFromFileAsync(VersionDetectionConfig config, CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(config.FilePath))
        {
            _logger.LogWarning("File path not specified for file-based version detection");
            return null;
        }

        if (!File.Exists(config.FilePath))
        {
            _logger.LogDebug("Version file {FilePath} does not exist", config.FilePath);
            return null;
        }

        // GetExtension returns an empty string for a file without an extension. Lowercasing lets a
        // name like App.EXE take the binary branch.
        var extension = Path.GetExtension(config.FilePath)?.ToLowerInvariant();
        string? content;

        // Handle executable files — extract version from file metadata
        if (extension == ".exe" || extension == ".dll")
        {
            // If no custom pattern is configured, use FileVersionInfo directly
            if (string.IsNullOrEmpty(config.VersionPattern))
            {
                // FileVersion is null when the binary has no version resource. That null is
                // returned and stays null in DetectVersionAsync.
                var fileVersionInfo = FileVersionInfo.GetVersionInfo(config.FilePath);
                var version = fileVersionInfo.FileVersion?.Trim();
                _logger.LogDebug("Detected file version {Version} from {FilePath}", version, config.FilePath);
                return version;
            }

            // Custom pattern: read the file as content for regex matching
            content = await File.ReadAllTextAsync(config.FilePath, cancellationToken);
        }
        else
        {
            // Reads the whole file into memory, so a large file costs its full size.
            content = await File.ReadAllTextAsync(config.FilePath, cancellationToken);
        }

        // Apply version pattern if configured (for text content or custom regex on binaries)
        if (!string.IsNullOrEmpty(config.VersionPattern))
        {
            // No RegexOptions or timeout are given. Groups.Count includes group 0, so a value
            // above 1 means the pattern has at least one capture group. For example,
            // "Version=(\S+)" on "Version=2.1.0" yields "2.1.0". If group 1 exists but did not
            // take part in the match, its Value is empty, which DetectVersionAsync treats as no
            // version.
            var match = System.Text.RegularExpressions.Regex.Match(content, config.VersionPattern);
            if (match.Success)
            {
                return match.Groups.Count > 1 ? match.Groups[1].Value : match.Value;
            }
        }

        // When a pattern is set but does not match, the whole trimmed content of a text file is
        // returned instead of null; a binary holds no such text version.
        return extension == ".exe" || extension == ".dll" ? null : content.Trim();
    }

    /// <summary>
    /// Expects "HIVE\subkey". Any failure, including access denied, is logged and gives null.
    /// </summary>
    private string? DetectFromRegistry(VersionDetectionConfig config)
    {
        if (string.IsNullOrEmpty(config.RegistryKey))
        {
            _logger.LogWarning("Registry key not specified for registry-based version detection");
            return null;
        }

        try
        {
            // Parse registry key path (e.g., "HKLM\SOFTWARE\Company\Product")
            var keyParts = config.RegistryKey.Split('\\', 2);
            // A bare hive name such as "HKLM" yields one part and is rejected.
            if (keyParts.Length < 2)
            {
                _logger.LogWarning("Invalid registry key format: {RegistryKey}", config.RegistryKey);
                return null;
            }

            RegistryKey? baseKey = GetRegistryHive(keyParts[0]);
            if (baseKey == null)
            {
                _logger.LogWarning("Unknown registry hive: {Hive}", keyParts[0]);
                return null;
            }

            // OpenSubKey with one argument opens read-only and returns null when the key is
            // missing. Only the subkey is disposed, not the static hive key.
            using var key = baseKey.OpenSubKey(keyParts[1]);
            if (key == null)
            {
                _logger.LogDebug("Registry key not found: {RegistryKey}", config.RegistryKey);
                return null;
            }

            // An empty value name reads the key's default (unnamed) value.
            var valueName = config.RegistryValue ?? "";
            // Non-string values are converted with ToString; for example, a DWORD of 42 becomes
            // "42". A missing value gives null.
            var value = key.GetValue(valueName)?.ToString();

            // Apply version pattern if configured
            if (value != null && !string.IsNullOrEmpty(config.VersionPattern))
            {
                // If the pattern does not match, the unmodified registry value is returned below.
                var match = System.Text.RegularExpressions.Regex.Match(value, config.VersionPattern);
                if (match.Success)
                {
                    return match.Groups.Count > 1 ? match.Groups[1].Value : match.Value;
                }
            }

            return value;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read registry key: {RegistryKey}", config.RegistryKey);
            return null;
        }
    }

    /// <summary>
    /// A nonzero exit code is only logged; its output is still used. Cancellation is rethrown from
    /// the inner wait, then caught by this method's own catch, so it ends as a logged warning and
    /// null.
    /// </summary>
    private async Task<string?> DetectFromCommandAsync(VersionDetectionConfig config, CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(config.Command))
        {
            _logger.LogWarning("Command not specified for command-based version detection");
            return null;
        }

        try
        {
            using var process = new Process();
            // UseShellExecute must be false for stream redirection. CommandArgs is passed as one
            // argument string.
            process.StartInfo = new ProcessStartInfo
            {
                FileName = config.Command,
                Arguments = config.CommandArgs ?? "",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            };

            process.Start();

            // Read stdout and stderr concurrently to avoid deadlock
            var outputTask = process.StandardOutput.ReadToEndAsync();
            var errorTask = process.StandardError.ReadToEndAsync();
            // Both pipes are already draining, so waiting here cannot stall on a full output
            // buffer. Cancellation stops the wait and ends the process.
            try
            {
                // On cancellation the whole process tree is killed before rethrowing, so no child
                // process is left running.
                await process.WaitForExitAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                process.Kill(entireProcessTree: true);
                throw;
            }

            // These reads finish once the process exits and closes its pipes.
            var output = await outputTask;
            var error = await errorTask;

            if (process.ExitCode != 0)
            {
                _logger.LogDebug("Version command exited with code {ExitCode}: {Error}", process.ExitCode, error);
            }

            // Combine output and error (version might be in either)
            var combined = output + Environment.NewLine + error;

            // Apply version pattern if configured
            if (!string.IsNullOrEmpty(config.VersionPattern))
            {
                // Multiline lets ^ and $ anchor at each line. Stdout comes before stderr in the
                // combined text, so a match in stdout wins. When there is no pattern or no match,
                // only stdout is returned, and stderr is dropped.
                var match = System.Text.RegularExpressions.Regex.Match(combined, config.VersionPattern, System.Text.RegularExpressions.RegexOptions.Multiline);
                if (match.Success)
                {
                    return match.Groups.Count > 1 ? match.Groups[1].Value : match.Value;
                }
            }

            return output.Trim();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to execute version command: {Command}", config.Command);
            return null;
        }
    }

    /// <summary>
    /// The ?? operator replaces only a null ExternalPath. An empty ExternalPath is not replaced by
    /// ExecutablePath and ends in the warning below.
    /// </summary>
    private string? DetectFromFileDate(WorkloadDefinition workload)
    {
        var executablePath = workload.ExternalPath ?? workload.ExecutablePath;

        if (string.IsNullOrEmpty(executablePath))
        {
            _logger.LogWarning("Executable path not specified for file date version detection");
            return null;
        }

        if (!File.Exists(executablePath))
        {
            _logger.LogDebug("Executable file {Path} does not exist", executablePath);
            return null;
        }

        // The token uses UTC with one-second resolution, so two writes within the same second give
        // the same token.
        var fileInfo = new FileInfo(executablePath);

        // Use file modification date as version identifier, as a single
        // hyphen-separated token.
        return fileInfo.LastWriteTimeUtc.ToString("yyyy-MM-dd-HHmmss");
    }

    /// <summary>
    /// Matching is case-insensitive and accepts both full and abbreviated hive names. The returned
    /// keys are the static Registry roots.
    /// </summary>
    private static RegistryKey? GetRegistryHive(string hiveName)
    {
        return hiveName.ToUpperInvariant() switch
        {
            "HKEY_LOCAL_MACHINE" or "HKLM" => Registry.LocalMachine,
            "HKEY_CURRENT_USER" or "HKCU" => Registry.CurrentUser,
            "HKEY_CLASSES_ROOT" or "HKCR" => Registry.ClassesRoot,
            "HKEY_USERS" or "HKU" => Registry.Users,
            "HKEY_CURRENT_CONFIG" or "HKCC" => Registry.CurrentConfig,
            _ => null
        };
    }

    /// <summary>
    /// Routes by workload type first, then by exact, case-sensitive workload id. Any other workload
    /// returns null.
    /// </summary>
    private async Task<string?> DetectFromHttpAsync(WorkloadDefinition workload, CancellationToken cancellationToken)
    {
        // For RavenDB, delegate to the RavenDB version checker
        if (workload.Type == WorkloadType.RavenDB)
        {
            // Get the RavenDB base URL from the health check endpoint
            string? ravenDbBaseUrl = null;
            if (workload.HealthCheck?.Type == HealthCheckType.Http && !string.IsNullOrEmpty(workload.HealthCheck.HttpEndpoint))
            {
                try
                {
                    // A relative or malformed endpoint throws here; the exception is caught and
                    // the default URL is used.
                    var uri = new Uri(workload.HealthCheck.HttpEndpoint);
                    ravenDbBaseUrl = $"{uri.Scheme}://{uri.Authority}";
                    _logger.LogDebug("Extracted RavenDB base URL from health check: {BaseUrl}", ravenDbBaseUrl);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to parse health check URL for RavenDB version detection");
                }
            }

            // If we couldn't get the URL from health check, try to construct from defaults
            if (string.IsNullOrEmpty(ravenDbBaseUrl))
            {
                ravenDbBaseUrl = "http://localhost:58085";
                _logger.LogDebug("Using default RavenDB URL for version detection: {BaseUrl}", ravenDbBaseUrl);
            }

            // Whatever the checker returns goes unchanged to the normalization in
            // DetectVersionAsync.
            return await _ravenDbVersionChecker.GetVersionAsync(ravenDbBaseUrl, cancellationToken);
        }

        // For eclipse-agent and eclipse-server, try to query HTTP endpoints first, then fall back to exe file detection
        if (workload.Id == "eclipse-agent")
        {
            // Try HTTP endpoint first (if agent implements it)
            var agentVersionUrl = "http://localhost:8081/api/system/version";
            _logger.LogDebug("Checking eclipse-agent version at {Url}", agentVersionUrl);

            try
            {
                // The 5-second timeout, connection failures and caller cancellation all land in
                // the catch below, and each falls back to the exe.
                using var httpClient = new HttpClient();
                httpClient.Timeout = TimeSpan.FromSeconds(5);

                var response = await httpClient.GetStringAsync(agentVersionUrl, cancellationToken);
                // Trims whitespace, then surrounding double quotes, so a JSON string body of
                // "1.4.0" in quotes gives 1.4.0. A successful empty body returns an empty string
                // without falling back to the exe, and DetectVersionAsync turns it into null.
                var version = response?.Trim().Trim('"');

                _logger.LogDebug("Detected eclipse-agent version: {Version}", version);
                return version;
            }
            catch (Exception ex)
            {
                _logger.LogDebug("Eclipse-agent HTTP version detection failed: {Message}", ex.Message);
            }

            // Fall back to exe file version detection
            return DetectVersionFromExe(workload, "DRADEREX.Eclipse.Agent.exe");
        }

        if (workload.Id == "eclipse-server")
        {
            // Try HTTP endpoint first
            var serverVersionUrl = "http://localhost:8080/api/systemInfo";
            _logger.LogDebug("Checking eclipse-server version at {Url}", serverVersionUrl);

            try
            {
                using var httpClient = new HttpClient();
                httpClient.Timeout = TimeSpan.FromSeconds(5);

                var response = await httpClient.GetStringAsync(serverVersionUrl, cancellationToken);
                // If the root is not an object, TryGetProperty throws. If "version" is not a
                // string or null, GetString throws. Both are caught and fall back to the exe. A
                // JSON null version returns null with no fallback.
                using var doc = JsonDocument.Parse(response);

                if (doc.RootElement.TryGetProperty("version", out var versionProp))
                {
                    var version = versionProp.GetString();
                    _logger.LogDebug("Detected eclipse-server version: {Version}", version);
                    return version;
                }

                // A response without the field falls through to the exe fallback below.
                _logger.LogWarning("Version field not found in eclipse-server systemInfo response");
            }
            catch (Exception ex)
            {
                _logger.LogDebug("Eclipse-server HTTP version detection failed: {Message}", ex.Message);
            }

            // Fall back to exe file version detection
            return DetectVersionFromExe(workload, "DRADEREX.Eclipse.Server.exe");
        }

        _logger.LogWarning("HTTP version detection not implemented for workload {WorkloadId} of type {WorkloadType}",
            workload.Id, workload.Type);
        return null;
    }

    /// <summary>
    /// Detect version from an executable file's FileVersionInfo
    /// </summary>
    private string? DetectVersionFromExe(WorkloadDefinition workload, string exeName)
    {
        try
        {
            // Try ExternalPath first, then ExecutablePath
            var externalPath = workload.ExternalPath;
            // ExternalPath is tried first. If that file has an empty FileVersion, ExecutablePath
            // is tried next.
            if (!string.IsNullOrEmpty(externalPath) && File.Exists(externalPath))
            {
                var fileInfo = FileVersionInfo.GetVersionInfo(externalPath);
                var version = fileInfo.FileVersion?.Trim();
                if (!string.IsNullOrEmpty(version))
                {
                    _logger.LogDebug("Detected {WorkloadId} version {Version} from ExternalPath {Path}",
                        workload.Id, version, externalPath);
                    return version;
                }
            }

            if (!string.IsNullOrEmpty(workload.ExecutablePath))
            {
                var exePath = workload.ExecutablePath;
                if (File.Exists(exePath))
                {
                    var fileInfo = FileVersionInfo.GetVersionInfo(exePath);
                    var version = fileInfo.FileVersion?.Trim();
                    if (!string.IsNullOrEmpty(version))
                    {
                        _logger.LogDebug("Detected {WorkloadId} version {Version} from ExecutablePath {Path}",
                            workload.Id, version, exePath);
                        return version;
                    }
                }
            }

            // Reached when neither path exists or neither carries a FileVersion; the method then
            // returns null.
            _logger.LogDebug("Could not detect {WorkloadId} version from exe on disk", workload.Id);
        }
        catch (Exception ex)
        {
            // Failures here are logged only at debug level, unlike the warning used by the other
            // strategies.
            _logger.LogDebug(ex, "Failed to detect {WorkloadId} version from exe file", workload.Id);
        }

        return null;
    }
}
