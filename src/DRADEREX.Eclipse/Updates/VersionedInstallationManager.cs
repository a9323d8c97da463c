using System.IO.Compression;
using System.Text.Json;
using DRADEREX.Eclipse.Configuration;
using Microsoft.Extensions.Options;

namespace DRADEREX.Eclipse.Updates;

/// <summary>
/// Keeps each installed version of a workload side by side under
/// <c>&lt;WorkloadsDirectory&gt;/&lt;workloadId&gt;/versions/&lt;version&gt;</c>, with a <c>current</c>
/// directory link to the active one and <c>versions.json</c> recording current, previous and next.
/// </summary>
public interface IVersionedInstallationManager
{
    /// <summary>Extracts the package into <c>versions/&lt;version&gt;</c> and marks it as next.</summary>
    Task<InstallationResult> InstallVersionAsync(string workloadId, string version, string packagePath, CancellationToken cancellationToken = default);

    /// <summary>Extracts the package straight into <paramref name="installPath"/>, overwriting files there.</summary>
    Task<InstallationResult> InstallInPlaceAsync(string workloadId, string version, string packagePath, string installPath, CancellationToken cancellationToken = default);

    /// <summary>Points <c>current</c> at the next version; the old current becomes previous.</summary>
    Task<ActivationResult> ActivateNextVersionAsync(string workloadId);

    /// <summary>Points <c>current</c> back at the previous version.</summary>
    Task<RollbackResult> RollbackAsync(string workloadId);

    /// <summary>Deletes version folders other than current and the <paramref name="keepVersions"/> newest of the rest.</summary>
    Task CleanupOldVersionsAsync(string workloadId, int keepVersions);

    /// <summary>The active version, or null when nothing is installed.</summary>
    Task<string?> GetCurrentVersionAsync(string workloadId);
}

/// <summary>Outcome of an installation.</summary>
public class InstallationResult
{
    /// <summary>True when the files were extracted.</summary>
    public bool Success { get; set; }

    /// <summary>Why the installation failed.</summary>
    public string? ErrorMessage { get; set; }

    /// <summary>Full path of the folder the package was extracted into.</summary>
    public string InstallationPath { get; set; } = "";

    /// <summary>The version that was installed.</summary>
    public string? InstalledVersion { get; set; }
}

/// <summary>Outcome of activating the next version.</summary>
public class ActivationResult
{
    /// <summary>True when <c>current</c> now points at the new version.</summary>
    public bool Success { get; set; }

    /// <summary>Why the activation failed.</summary>
    public string? ErrorMessage { get; set; }

    /// <summary>The version now active.</summary>
    public string? ActivatedVersion { get; set; }
}

/// <summary>Outcome of a rollback.</summary>
public class RollbackResult
{
    /// <summary>True when <c>current</c> now points at the previous version.</summary>
    public bool Success { get; set; }

    /// <summary>Why the rollback failed.</summary>
    public string? ErrorMessage { get; set; }

    /// <summary>The version now active.</summary>
    public string? RolledBackToVersion { get; set; }
}

/// <summary>File-system implementation of <see cref="IVersionedInstallationManager"/>.</summary>
public class VersionedInstallationManager : IVersionedInstallationManager
{
    private const string VersionsFolderName = "versions";
    private const string CurrentLinkName = "current";
    private const string StateFileName = "versions.json";

    private static readonly JsonSerializerOptions StateJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    private readonly ILogger<VersionedInstallationManager> _logger;
    private readonly IOptionsMonitor<SupervisorConfiguration> _configuration;
    // One change at a time: installs, switches and cleanups all rewrite versions.json.
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>Creates the manager; the workloads directory is read from the configuration on every call.</summary>
    public VersionedInstallationManager(
        ILogger<VersionedInstallationManager> logger,
        IOptionsMonitor<SupervisorConfiguration> configuration)
    {
        _logger = logger;
        _configuration = configuration;
    }

    /// <inheritdoc />
    public async Task<InstallationResult> InstallVersionAsync(string workloadId, string version, string packagePath, CancellationToken cancellationToken = default)
    {
        var result = new InstallationResult { InstalledVersion = version };
        string? stagingPath = null;

        await _gate.WaitAsync(cancellationToken);
        try
        {
            var workloadDirectory = GetWorkloadDirectory(workloadId);
            RequireSafeName(version, nameof(version));
            if (!File.Exists(packagePath))
                return Fail(result, $"Package file not found: {packagePath}");

            var versionsDirectory = Path.Combine(workloadDirectory, VersionsFolderName);
            var versionDirectory = Path.Combine(versionsDirectory, version);
            Directory.CreateDirectory(versionsDirectory);

            // Extract beside the target first, so a failed extraction leaves an earlier copy of
            // the same version untouched.
            stagingPath = Path.Combine(versionsDirectory, $".{version}.staging-{Guid.NewGuid():N}");
            var fileCount = await ExtractPackageAsync(packagePath, stagingPath, cancellationToken);

            if (Directory.Exists(versionDirectory))
                Directory.Delete(versionDirectory, recursive: true);
            Directory.Move(stagingPath, versionDirectory);
            stagingPath = null;

            var state = await LoadStateAsync(workloadDirectory);
            state.Next = version;
            await SaveStateAsync(workloadDirectory, state);

            _logger.LogInformation("Installed {WorkloadId} {Version} ({FileCount} files) to {Path}; ready to activate",
                workloadId, version, fileCount, versionDirectory);

            result.Success = true;
            result.InstallationPath = versionDirectory;
            return result;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Installing {WorkloadId} {Version} failed", workloadId, version);
            return Fail(result, ex.Message);
        }
        finally
        {
            if (stagingPath != null)
                TryDeleteDirectory(stagingPath);
            _gate.Release();
        }
    }

    /// <inheritdoc />
    public async Task<InstallationResult> InstallInPlaceAsync(string workloadId, string version, string packagePath, string installPath, CancellationToken cancellationToken = default)
    {
        var result = new InstallationResult { InstalledVersion = version };

        await _gate.WaitAsync(cancellationToken);
        try
        {
            if (string.IsNullOrWhiteSpace(installPath))
                return Fail(result, $"No install path given for {workloadId}");
            if (!File.Exists(packagePath))
                return Fail(result, $"Package file not found: {packagePath}");

            var target = Path.GetFullPath(installPath);
            var fileCount = await ExtractPackageAsync(packagePath, target, cancellationToken);

            _logger.LogInformation("Installed {WorkloadId} {Version} in place ({FileCount} files) at {Path}",
                workloadId, version, fileCount, target);

            result.Success = true;
            result.InstallationPath = target;
            return result;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Installing {WorkloadId} {Version} in place at {Path} failed", workloadId, version, installPath);
            return Fail(result, ex.Message);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc />
    public async Task<ActivationResult> ActivateNextVersionAsync(string workloadId)
    {
        var result = new ActivationResult();

        await _gate.WaitAsync();
        try
        {
            var workloadDirectory = GetWorkloadDirectory(workloadId);
            var state = await LoadStateAsync(workloadDirectory);
            var next = state.Next;

            if (string.IsNullOrEmpty(next))
                return Fail(result, $"No installed version of {workloadId} is waiting to be activated");
            if (!Directory.Exists(GetVersionDirectory(workloadDirectory, next)))
                return Fail(result, $"Version folder of {workloadId} {next} is missing");

            var oldCurrent = GetActiveVersion(workloadDirectory, state);
            PointCurrentAt(workloadDirectory, next);

            // Re-activating the same version (a redeploy) keeps the earlier previous version.
            if (oldCurrent != null && !string.Equals(oldCurrent, next, StringComparison.Ordinal))
                state.Previous = oldCurrent;
            state.Current = next;
            state.Next = null;
            await SaveStateAsync(workloadDirectory, state);

            _logger.LogInformation("Activated {WorkloadId} {Version} (previous {PreviousVersion})", workloadId, next, state.Previous);

            result.Success = true;
            result.ActivatedVersion = next;
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Activating the next version of {WorkloadId} failed", workloadId);
            return Fail(result, ex.Message);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc />
    public async Task<RollbackResult> RollbackAsync(string workloadId)
    {
        var result = new RollbackResult();

        await _gate.WaitAsync();
        try
        {
            var workloadDirectory = GetWorkloadDirectory(workloadId);
            var state = await LoadStateAsync(workloadDirectory);
            var previous = state.Previous;

            if (string.IsNullOrEmpty(previous) || !Directory.Exists(GetVersionDirectory(workloadDirectory, previous)))
                return Fail(result, $"No previous version of {workloadId} to roll back to");

            var rolledBackFrom = GetActiveVersion(workloadDirectory, state);
            PointCurrentAt(workloadDirectory, previous);

            // The version rolled back from is not kept as a target, so a second rollback fails
            // instead of going forward again.
            state.Current = previous;
            state.Previous = null;
            state.Next = null;
            await SaveStateAsync(workloadDirectory, state);

            _logger.LogWarning("Rolled back {WorkloadId} from {FromVersion} to {ToVersion}", workloadId, rolledBackFrom, previous);

            result.Success = true;
            result.RolledBackToVersion = previous;
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Rolling back {WorkloadId} failed", workloadId);
            return Fail(result, ex.Message);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc />
    public async Task CleanupOldVersionsAsync(string workloadId, int keepVersions)
    {
        await _gate.WaitAsync();
        try
        {
            var workloadDirectory = GetWorkloadDirectory(workloadId);
            var versionsDirectory = Path.Combine(workloadDirectory, VersionsFolderName);
            if (!Directory.Exists(versionsDirectory))
                return;

            var state = await LoadStateAsync(workloadDirectory);
            var active = GetActiveVersion(workloadDirectory, state);

            // Dot-folders are staging leftovers, not versions. Names that are no version sort last
            // and so go first.
            var removable = Directory.GetDirectories(versionsDirectory)
                .Select(d => Path.GetFileName(d))
                .Where(name => !name.StartsWith('.') && !string.Equals(name, active, StringComparison.Ordinal))
                .OrderByDescending(name => SemanticVersion.TryParse(name, out var parsed) ? parsed : null)
                .Skip(Math.Max(0, keepVersions))
                .ToList();

            foreach (var version in removable)
            {
                try
                {
                    Directory.Delete(GetVersionDirectory(workloadDirectory, version), recursive: true);
                    _logger.LogInformation("Removed old version {Version} of {WorkloadId}", version, workloadId);

                    if (string.Equals(state.Previous, version, StringComparison.Ordinal))
                        state.Previous = null;
                    if (string.Equals(state.Next, version, StringComparison.Ordinal))
                        state.Next = null;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Could not remove old version {Version} of {WorkloadId}", version, workloadId);
                }
            }

            if (removable.Count > 0)
                await SaveStateAsync(workloadDirectory, state);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc />
    public async Task<string?> GetCurrentVersionAsync(string workloadId)
    {
        var workloadDirectory = GetWorkloadDirectory(workloadId);
        if (!Directory.Exists(workloadDirectory))
            return null;

        var state = await LoadStateAsync(workloadDirectory);
        var active = GetActiveVersion(workloadDirectory, state);
        return active != null && Directory.Exists(GetVersionDirectory(workloadDirectory, active)) ? active : null;
    }

    private string GetWorkloadDirectory(string workloadId)
    {
        RequireSafeName(workloadId, nameof(workloadId));
        return Path.Combine(Path.GetFullPath(_configuration.CurrentValue.WorkloadsDirectory), workloadId);
    }

    private static string GetVersionDirectory(string workloadDirectory, string version) =>
        Path.Combine(workloadDirectory, VersionsFolderName, version);

    /// <summary>Workload ids and versions become folder names, so they must be single plain segments.</summary>
    private static void RequireSafeName(string value, string name)
    {
        if (string.IsNullOrWhiteSpace(value) || value is "." or ".." ||
            value.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
            value.Contains('/') || value.Contains('\\'))
        {
            throw new ArgumentException($"'{value}' is not a valid {name}", name);
        }
    }

    /// <summary>The version <c>current</c> links to, else the one versions.json names.</summary>
    private static string? GetActiveVersion(string workloadDirectory, VersionState state)
    {
        var linkTarget = new DirectoryInfo(Path.Combine(workloadDirectory, CurrentLinkName)).LinkTarget;
        if (!string.IsNullOrEmpty(linkTarget))
            return Path.GetFileName(Path.TrimEndingDirectorySeparator(linkTarget));

        return string.IsNullOrEmpty(state.Current) ? null : state.Current;
    }

    /// <summary>
    /// Replaces the <c>current</c> link with one to <c>versions/&lt;version&gt;</c>. The new link is made under a
    /// temporary name first and renamed into place.
    /// </summary>
    private void PointCurrentAt(string workloadDirectory, string version)
    {
        var linkPath = Path.Combine(workloadDirectory, CurrentLinkName);
        var existing = new DirectoryInfo(linkPath);
        if (existing.Exists && existing.LinkTarget == null)
            throw new IOException($"{linkPath} is a real directory, not a link; move it away before activating a version");

        // Relative target, so the workload folder can be moved or reached through another path.
        var tempLink = Path.Combine(workloadDirectory, $".{CurrentLinkName}-{Guid.NewGuid():N}");
        Directory.CreateSymbolicLink(tempLink, Path.Combine(VersionsFolderName, version));
        try
        {
            // .NET will not rename a link over another one, so the old link goes first; the new
            // one is already complete, so the gap is a single rename.
            if (existing.LinkTarget != null)
                DeleteLink(linkPath);
            Directory.Move(tempLink, linkPath);
        }
        catch
        {
            TryDeleteLink(tempLink);
            throw;
        }

        _logger.LogDebug("Pointed {LinkPath} at {Version}", linkPath, version);
    }

    /// <summary>
    /// Extracts the archive into <paramref name="targetDirectory"/>, leaving out NuGet's own entries
    /// and the dependency manifest; returns the number of files written.
    /// </summary>
    private static async Task<int> ExtractPackageAsync(string packagePath, string targetDirectory, CancellationToken cancellationToken)
    {
        var target = Path.GetFullPath(targetDirectory);
        var targetPrefix = Path.TrimEndingDirectorySeparator(target) + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(target);

        using var archive = ZipFile.OpenRead(packagePath);
        // NuGet escapes entry names (a space is stored as %20); a plain zip bundle is taken as is.
        var isNupkg = archive.Entries.Any(e => IsRootNuspec(e.FullName.Replace('\\', '/')));
        var fileCount = 0;

        foreach (var entry in archive.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var name = entry.FullName.Replace('\\', '/');
            if (isNupkg)
                name = Uri.UnescapeDataString(name);
            if (IsPackagingEntry(name))
                continue;

            var destination = Path.GetFullPath(Path.Combine(target, name));
            if (!destination.StartsWith(targetPrefix, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                throw new InvalidDataException($"Package entry '{entry.FullName}' points outside the installation folder");

            if (name.EndsWith('/'))
            {
                Directory.CreateDirectory(destination);
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            await using (var source = entry.Open())
            await using (var file = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
            {
                await source.CopyToAsync(file, cancellationToken);
            }

            MakeExecutableIfProgram(destination);
            fileCount++;
        }

        return fileCount;
    }

    private static bool IsRootNuspec(string name) =>
        !name.Contains('/') && name.EndsWith(".nuspec", StringComparison.OrdinalIgnoreCase);

    private static bool IsPackagingEntry(string name) =>
        IsRootNuspec(name) ||
        name.Equals("[Content_Types].xml", StringComparison.OrdinalIgnoreCase) ||
        name.Equals(".signature.p7s", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("dependency-manifest.json", StringComparison.OrdinalIgnoreCase) ||
        name.StartsWith("_rels/", StringComparison.OrdinalIgnoreCase) ||
        name.StartsWith("package/", StringComparison.OrdinalIgnoreCase);

    /// <summary>Files without an extension or ending in .sh or .exe may be the program itself; on Unix they get execute bits.</summary>
    private static void MakeExecutableIfProgram(string path)
    {
        if (OperatingSystem.IsWindows())
            return;

        var extension = Path.GetExtension(path);
        if (extension.Length == 0 || extension.Equals(".sh", StringComparison.OrdinalIgnoreCase) || extension.Equals(".exe", StringComparison.OrdinalIgnoreCase))
        {
            File.SetUnixFileMode(path, File.GetUnixFileMode(path) |
                UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
        }
    }

    private async Task<VersionState> LoadStateAsync(string workloadDirectory)
    {
        var statePath = Path.Combine(workloadDirectory, StateFileName);
        if (!File.Exists(statePath))
            return new VersionState();

        try
        {
            await using var stream = File.OpenRead(statePath);
            return await JsonSerializer.DeserializeAsync<VersionState>(stream, StateJsonOptions) ?? new VersionState();
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "{StatePath} is not valid JSON; treating it as empty", statePath);
            return new VersionState();
        }
    }

    private static async Task SaveStateAsync(string workloadDirectory, VersionState state)
    {
        Directory.CreateDirectory(workloadDirectory);
        var statePath = Path.Combine(workloadDirectory, StateFileName);
        var tempPath = statePath + ".tmp";

        await using (var stream = File.Create(tempPath))
        {
            await JsonSerializer.SerializeAsync(stream, state, StateJsonOptions);
        }

        File.Move(tempPath, statePath, overwrite: true);
    }

    private void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
                Directory.Delete(path, recursive: true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not delete {Path}", path);
        }
    }

    /// <summary>Removes a directory link itself, never the folder it points to.</summary>
    private static void DeleteLink(string path)
    {
        if (OperatingSystem.IsWindows())
            Directory.Delete(path);
        else
            File.Delete(path);
    }

    private void TryDeleteLink(string path)
    {
        try
        {
            DeleteLink(path);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not delete link {Path}", path);
        }
    }

    private static InstallationResult Fail(InstallationResult result, string message)
    {
        result.Success = false;
        result.ErrorMessage = message;
        return result;
    }

    private static ActivationResult Fail(ActivationResult result, string message)
    {
        result.Success = false;
        result.ErrorMessage = message;
        return result;
    }

    private static RollbackResult Fail(RollbackResult result, string message)
    {
        result.Success = false;
        result.ErrorMessage = message;
        return result;
    }

    /// <summary>Contents of versions.json.</summary>
    private sealed class VersionState
    {
        public string? Current { get; set; }
        public string? Previous { get; set; }
        public string? Next { get; set; }
    }
}
