/*
 * Persists workload events and assembles diagnostics. Handlers attached in the constructor turn
 * each status, health and restart notification into a JSON line appended to a per-day file under
 * the state directory. One lock serialises those appends with the reads that return events for a
 * day or for recent days. The report builder writes a temporary zip holding system figures, the
 * effective settings, every state file and the Supervisor's log files. The upload method builds
 * that zip, streams it to the portal, and lets the file delete itself when the stream closes.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using DRADEREX.Eclipse.Configuration;
using DRADEREX.Eclipse.Services.Licensing;
using Microsoft.Extensions.Options;

namespace DRADEREX.Eclipse.Services;

/// <summary>
/// Records each workload status change, health change and restart as it is broadcast, one JSON
/// line per event in events/events-yyyy-MM-dd.jsonl (one file a UTC day) in the state directory,
/// and builds the diagnostics package from the "Supervisor" settings, the state directory and
/// the Supervisor's logs.
/// </summary>
public class DiagnosticsService : IDiagnosticsService
{
    /// <summary>
    /// 1,048,576 bytes; integer division by it truncates, so 1.9 MB reports as 1.
    /// </summary>
    private const long Megabyte = 1024 * 1024;
    /// <summary>
    /// Indented so the report's JSON files are easy to read.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly ILogger<DiagnosticsService> _logger;
    private readonly IOptionsMonitor<SupervisorConfiguration> _configuration;
    private readonly IConfiguration _settings;
    private readonly ILogSourceCatalog _logSources;
    private readonly IPortalApiClient _portalApiClient;
    /// <summary>
    /// Serialises appends in Record with reads in GetEventsByDateAsync within this process, so a
    /// reader never sees a half-written line from it.
    /// </summary>
    private readonly object _eventsLock = new();

    public DiagnosticsService(
        ILogger<DiagnosticsService> logger,
        IOptionsMonitor<SupervisorConfiguration> configuration,
        IConfiguration settings,
        ILogSourceCatalog logSources,
        IPortalApiClient portalApiClient,
        IWorkloadStateNotificationService notifications)
    {
        _logger = logger;
        _configuration = configuration;
        _settings = settings;
        _logSources = logSources;
        _portalApiClient = portalApiClient;
        // Each event is written on the thread that raises it; Record catches only IOException, so
        // other failures reach the raiser.
        notifications.WorkloadStatusChanged += (id, status) => Record(id, "StatusChanged", $"Status changed to {status}");
        notifications.HealthCheckStatusChanged += (id, health) => Record(id, "HealthChanged", $"Health changed to {health}");
        notifications.WorkloadRestarted += (id, attempt) => Record(id, "Restarted", $"Restart attempt {attempt}");
    }

    private string StateDirectory => _configuration.CurrentValue.StateDirectory;

    /// <summary>
    /// Only the date part is formatted, with the invariant culture so the name does not depend on
    /// the machine's calendar; any time of day maps to that day's file.
    /// </summary>
    private string EventsFile(DateTime day) =>
        Path.Combine(StateDirectory, "events", $"events-{day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}.jsonl");

    public async Task<SystemInfo> GetSystemInfoAsync()
    {
        // CPU is the Supervisor's own share of all processors over a quarter of a second.
        using var process = Process.GetCurrentProcess();
        // Worked example: 50 ms of processor time over 250 ms on 4 processors gives 50 × 100 /
        // (250 × 4) = 5 percent.
        var cpuBefore = process.TotalProcessorTime;
        var stopwatch = Stopwatch.StartNew();
        await Task.Delay(250);
        process.Refresh();
        var cpuPercent = (process.TotalProcessorTime - cpuBefore).TotalMilliseconds * 100
            / (stopwatch.Elapsed.TotalMilliseconds * Environment.ProcessorCount);

        var memory = GC.GetGCMemoryInfo();
        var startTime = process.StartTime.ToUniversalTime();
        // LogDirSizeMB is 0 when no "supervisor" log source resolves.
        return new SystemInfo
        {
            StartTime = startTime,
            Uptime = DateTime.UtcNow - startTime,
            SupervisorVersion = typeof(DiagnosticsService).Assembly.GetName().Version?.ToString() ?? "",
            OSDescription = RuntimeInformation.OSDescription,
            RuntimeVersion = RuntimeInformation.FrameworkDescription,
            MachineName = Environment.MachineName,
            StateDirectory = Path.GetFullPath(StateDirectory),
            ProcessorCount = Environment.ProcessorCount,
            TotalMemoryMB = memory.TotalAvailableMemoryBytes / Megabyte,
            AvailableMemoryMB = (memory.TotalAvailableMemoryBytes - memory.MemoryLoadBytes) / Megabyte,
            CpuUsagePercent = Math.Round(cpuPercent, 1),
            StateDirSizeMB = DirectorySize(StateDirectory) / Megabyte,
            LogDirSizeMB = _logSources.Resolve("supervisor") is { } logs ? DirectorySize(logs.Directory) / Megabyte : 0
        };
    }

    public async Task<List<WorkloadEvent>> GetRecentEventsAsync(int days, int maxEvents)
    {
        var events = new List<WorkloadEvent>();
        // Day 0 is today in UTC, so days = 3 reads today and the two days before; days of zero or
        // less give an empty list.
        for (var day = 0; day < days; day++)
        {
            events.AddRange(await GetEventsByDateAsync(DateTime.UtcNow.Date.AddDays(-day)));
        }

        // All days are sorted together before the cut, so maxEvents keeps the newest events
        // overall.
        return events.OrderByDescending(e => e.Timestamp).Take(maxEvents).ToList();
    }

    public Task<List<WorkloadEvent>> GetEventsByDateAsync(DateTime date)
    {
        var path = EventsFile(date);
        string[] lines;
        lock (_eventsLock)
        {
            // A missing file means no events that day and yields an empty list.
            lines = File.Exists(path) ? File.ReadAllLines(path) : [];
        }

        // Blank lines are skipped; a line that is not valid JSON throws.
        return Task.FromResult(lines.Where(l => l.Length > 0).Select(l => JsonSerializer.Deserialize<WorkloadEvent>(l)!).ToList());
    }

    public async Task<string> GenerateDiagnosticReportAsync(CancellationToken cancellationToken = default)
    {
        // A new GUID in the name keeps concurrent reports apart; the caller owns the file
        // afterwards.
        var zipPath = Path.Combine(Path.GetTempPath(), $"supervisor-diagnostics-{Guid.NewGuid():N}.zip");
        // The archive is disposed when the method returns, so the file is complete before any
        // caller opens it.
        using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
        await AddTextAsync(zip, "system-info.json", JsonSerializer.Serialize(await GetSystemInfoAsync(), JsonOptions));
        // Leaf settings become strings or null, and list settings become objects keyed "0", "1"
        // and so on; an empty section yields null and is written as "{}".
        await AddTextAsync(zip, "settings.json", DiagnosticsRedactor.RedactJson(ToJson(_settings.GetSection("Supervisor"))?.ToJsonString(JsonOptions) ?? "{}"));

        if (Directory.Exists(StateDirectory))
        {
            // Every state file, event files included, is read as text and passed through the
            // redactor before it is archived.
            foreach (var path in Directory.EnumerateFiles(StateDirectory, "*", SearchOption.AllDirectories))
            {
                using var reader = new StreamReader(OpenShared(path));
                // Entry names use forward slashes, e.g. events\x.jsonl becomes
                // state/events/x.jsonl.
                var name = "state/" + Path.GetRelativePath(StateDirectory, path).Replace('\\', '/');
                await AddTextAsync(zip, name, DiagnosticsRedactor.RedactJson(await reader.ReadToEndAsync(cancellationToken)));
            }
        }

        foreach (var log in _logSources.GetFiles("supervisor"))
        {
            // Logs whose path cannot be resolved are skipped.
            if (!_logSources.TryResolveFilePath("supervisor", log.Name, out var path)) continue;
            await using var source = OpenShared(path);
            await using var entry = zip.CreateEntry("logs/" + log.Name).Open();
            // Log files are copied byte for byte, without redaction.
            await source.CopyToAsync(entry, cancellationToken);
        }

        _logger.LogInformation("Diagnostic report written to {Path}", zipPath);
        return zipPath;
    }

    public async Task<DiagnosticUploadResult> UploadDiagnosticPackageAsync(CancellationToken cancellationToken = default)
    {
        var zipPath = await GenerateDiagnosticReportAsync(cancellationToken);
        try
        {
            // DeleteOnClose removes the temporary zip when this stream is disposed, whether the
            // upload succeeds or throws.
            await using var package = new FileStream(zipPath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096,
                FileOptions.DeleteOnClose | FileOptions.Asynchronous);
            // The name carries the host name and the UTC time, with no colons in the time part.
            var fileName = $"EclipsePro-Supervisor-{Dns.GetHostName()}-{DateTime.UtcNow:yyyy-MM-ddTHHmmss}.zip";
            await _portalApiClient.UploadDiagnosticsAsync(package, fileName, cancellationToken);
            _logger.LogInformation("Diagnostics package {FileName} uploaded to the portal", fileName);
            return new DiagnosticUploadResult { Success = true };
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException)
        {
            // Only HTTP failures and InvalidOperationException, which BuildUri throws for a
            // missing or bad portal URL, become a failed result; other exceptions propagate.
            _logger.LogWarning(ex, "Diagnostics package upload to the portal failed");
            return new DiagnosticUploadResult { FailureReason = ex.Message };
        }
    }

    private void Record(string workloadId, string eventType, string message)
    {
        var workloadEvent = new WorkloadEvent { WorkloadId = workloadId, EventType = eventType, Message = message };
        // The file is chosen from the event's own timestamp, so the line lands in that event's
        // day.
        var path = EventsFile(workloadEvent.Timestamp);
        try
        {
            lock (_eventsLock)
            {
                // Creates the events folder on first use.
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.AppendAllText(path, JsonSerializer.Serialize(workloadEvent) + Environment.NewLine);
            }
        }
        catch (IOException ex)
        {
            _logger.LogWarning(ex, "Failed to record the {EventType} event of workload {WorkloadId}", eventType, workloadId);
        }
    }

    /// <summary>
    /// The settings under a section as they are in effect, from every source, as a JSON tree.
    /// </summary>
    private static JsonNode? ToJson(IConfigurationSection section)
    {
        // Recursive: a section with children becomes an object, and one without becomes a single
        // value.
        var children = section.GetChildren().ToList();
        return children.Count == 0
            ? JsonValue.Create(section.Value)
            : new JsonObject(children.Select(child => KeyValuePair.Create(child.Key, ToJson(child))));
    }

    private static async Task AddTextAsync(ZipArchive zip, string name, string text)
    {
        // Disposing the writer flushes the text and closes the entry stream.
        await using var writer = new StreamWriter(zip.CreateEntry(name).Open());
        await writer.WriteAsync(text);
    }

    /// <summary>
    /// Opens a file that its writer may keep appending to, rotating or deleting.
    /// </summary>
    private static FileStream OpenShared(string path) =>
        new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);

    /// <summary>
    /// Sums file sizes through all subfolders, skipping entries it cannot read; a missing folder
    /// counts as 0 bytes.
    /// </summary>
    private static long DirectorySize(string path) =>
        Directory.Exists(path)
            ? new DirectoryInfo(path).EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }).Sum(f => f.Length)
            : 0;
}
