/*
 * Keeps the backup configuration and status in memory and saves them, along with the Classic and
 * upload state objects, as indented JSON files with enums written as strings. InitializeAsync
 * loads configuration and status lazily, and callers must await it before relying on them, or they
 * see defaults. Saving a configuration replaces the in-memory copy, writes it to disk and then
 * raises ConfigurationChanged.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using DRADEREX.Eclipse.Configuration;
using Microsoft.Extensions.Options;

namespace DRADEREX.Eclipse.Services.Backup;

/// <summary>
/// Holds the backup configuration and status and the Classic and upload states, each saved as a
/// JSON file in the state directory (backup-config.json, backup-status.json,
/// classic-backup-state.json, upload-state.json).
/// </summary>
public class BackupService : IBackupService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

    private readonly ILogger<BackupService> _logger;
    private readonly string _directory;
    private readonly SemaphoreSlim _initializeLock = new(1, 1);
    private bool _initialized;

    public BackupService(ILogger<BackupService> logger, IOptions<SupervisorConfiguration> configuration)
    {
        _logger = logger;
        _directory = configuration.Value.StateDirectory;
    }

    public BackupConfiguration Configuration { get; private set; } = new();

    public BackupStatus Status { get; private set; } = new();

    public event EventHandler? ConfigurationChanged;

    /// <summary>
    /// Reads the saved configuration and status once; later calls do nothing.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // The flag is tested both before and after taking the semaphore, so only the first caller
        // reads the files and callers arriving at the same time wait for it.
        if (_initialized) return;
        await _initializeLock.WaitAsync(cancellationToken);
        try
        {
            if (_initialized) return;
            // A missing or unreadable file yields a fresh default object, so a first start runs
            // with default settings.
            Configuration = await ReadAsync<BackupConfiguration>("backup-config.json") ?? new();
            Status = await ReadAsync<BackupStatus>("backup-status.json") ?? new();
            _initialized = true;
        }
        finally
        {
            _initializeLock.Release();
        }
    }

    public async Task UpdateConfigurationAsync(BackupConfiguration configuration, CancellationToken cancellationToken = default)
    {
        Configuration = configuration;
        await WriteAsync("backup-config.json", configuration, cancellationToken);
        _logger.LogInformation("Backup configuration saved (enabled: {Enabled}, schedule: {Schedule})", configuration.Enabled, configuration.Schedule);
        // Raised after the file is written, so a listener that reads Configuration sees the new
        // settings, which are also already on disk.
        ConfigurationChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Writes the current Status object; callers change Status in place and then call this.
    /// </summary>
    public Task SaveStatusAsync(CancellationToken cancellationToken = default) => WriteAsync("backup-status.json", Status, cancellationToken);

    public async Task<ClassicBackupState> LoadClassicStateAsync() => await ReadAsync<ClassicBackupState>("classic-backup-state.json") ?? new();

    public Task SaveClassicStateAsync(ClassicBackupState state, CancellationToken cancellationToken = default) =>
        WriteAsync("classic-backup-state.json", state, cancellationToken);

    public async Task<UploadState> LoadUploadStateAsync() => await ReadAsync<UploadState>("upload-state.json") ?? new();

    public Task SaveUploadStateAsync(UploadState state, CancellationToken cancellationToken = default) =>
        WriteAsync("upload-state.json", state, cancellationToken);

    private async Task<T?> ReadAsync<T>(string fileName)
    {
        var path = Path.Combine(_directory, fileName);
        // A missing file returns default, which is null for these classes and which callers
        // replace with new().
        if (!File.Exists(path)) return default;
        try
        {
            return JsonSerializer.Deserialize<T>(await File.ReadAllTextAsync(path), JsonOptions);
        }
        catch (JsonException ex)
        {
            // Only malformed JSON is tolerated; file I/O errors still propagate to the caller.
            _logger.LogWarning(ex, "Ignoring unreadable {Path}", path);
            return default;
        }
    }

    private async Task WriteAsync<T>(string fileName, T value, CancellationToken cancellationToken)
    {
        // Creates the state directory on first write; each write replaces the whole file.
        Directory.CreateDirectory(_directory);
        await File.WriteAllTextAsync(Path.Combine(_directory, fileName), JsonSerializer.Serialize(value, JsonOptions), cancellationToken);
    }
}
