/*
 * Lists the log folders of the supervisor, server, agent and, when detected, the classic install,
 * and exposes each folder as a source by key. Each public call rebuilds the definitions through
 * BuildDefinitions and checks that the directory exists, so a source appears, and its key
 * resolves, only while its folder is present. EnumerateFiles turns a definition's patterns into a
 * deduplicated, newest-first file list, which feeds both the summary counts in GetSources and
 * GetFiles. TryResolveFilePath maps a source key and a bare file name to a full path only when the
 * file exists in that folder and matches one of its patterns.
 */
using DRADEREX.Eclipse.Models.LogViewer;
using DRADEREX.Eclipse.Services.Licensing;

namespace DRADEREX.Eclipse.Services;

public class LogSourceCatalog : ILogSourceCatalog
{
    private readonly EclipseClassicDetector _classicDetector;
    private readonly ILogger<LogSourceCatalog> _logger;

    public LogSourceCatalog(EclipseClassicDetector classicDetector, ILogger<LogSourceCatalog> logger)
    {
        _classicDetector = classicDetector;
        _logger = logger;
    }

    /// <summary>
    /// Builds one summary per source whose directory exists; a missing directory drops the source
    /// from the list entirely rather than reporting zero files.
    /// </summary>
    public IReadOnlyList<LogSource> GetSources()
    {
        var definitions = BuildDefinitions();
        var result = new List<LogSource>();

        foreach (var def in definitions)
        {
            if (!Directory.Exists(def.Directory))
            {
                continue;
            }

            var files = EnumerateFiles(def);
            // LatestWriteUtc is null when the folder holds no matching files, because Max on an
            // empty sequence would throw.
            result.Add(new LogSource
            {
                Key = def.Key,
                DisplayName = def.DisplayName,
                FileCount = files.Count,
                LatestWriteUtc = files.Count > 0 ? files.Max(f => f.LastWriteUtc) : null
            });
        }

        return result;
    }

    /// <summary>
    /// The key comparison ignores case, so "Supervisor" and "supervisor" resolve to the same
    /// definition. Returns null for an unknown key or when the folder no longer exists.
    /// </summary>
    public LogSourceDefinition? Resolve(string sourceKey)
    {
        return BuildDefinitions().FirstOrDefault(d =>
            string.Equals(d.Key, sourceKey, StringComparison.OrdinalIgnoreCase) &&
            Directory.Exists(d.Directory));
    }

    public IReadOnlyList<LogFileInfo> GetFiles(string sourceKey)
    {
        var def = Resolve(sourceKey);
        return def is null ? Array.Empty<LogFileInfo>() : EnumerateFiles(def);
    }

    /// <summary>
    /// Any rejected input returns false with fullPath left as an empty string; a path is handed out
    /// only after every check passes.
    /// </summary>
    public bool TryResolveFilePath(string sourceKey, string fileName, out string fullPath)
    {
        fullPath = "";
        var def = Resolve(sourceKey);
        if (def is null)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(fileName))
        {
            return false;
        }

        // Only a bare file name is accepted: a name containing any separator or ".." is refused
        // before the paths are combined.
        if (fileName.IndexOfAny(['/', '\\']) >= 0)
        {
            return false;
        }

        if (fileName.Contains(".."))
        {
            return false;
        }

        // The candidate is fully resolved and must start with the source folder plus a trailing
        // separator. The separator stops a sibling folder such as "Logs2" from passing as a prefix
        // match for "Logs".
        var candidate = Path.GetFullPath(Path.Combine(def.Directory, fileName));
        var baseDir = Path.GetFullPath(def.Directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!candidate.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!File.Exists(candidate))
        {
            return false;
        }

        // The name must also match one of the source's patterns, so other files in the same folder
        // cannot be returned through this method.
        if (!def.Patterns.Any(p => MatchesPattern(fileName, p)))
        {
            return false;
        }

        fullPath = candidate;
        return true;
    }

    /// <summary>
    /// Patterns can overlap. For example, "Eclipse.Server.debug.log" matches both its exact pattern
    /// and "Eclipse.Server.*.log". Names are therefore tracked in a case-insensitive set so each
    /// file is listed once.
    /// </summary>
    private List<LogFileInfo> EnumerateFiles(LogSourceDefinition def)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<LogFileInfo>();

        foreach (var pattern in def.Patterns)
        {
            string[] paths;
            try
            {
                // A pattern whose listing fails with an I/O, access or security error is logged
                // and skipped, and the remaining patterns still run.
                paths = Directory.GetFiles(def.Directory, pattern, SearchOption.TopDirectoryOnly);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                _logger.LogWarning(ex, "Failed to enumerate log files for {Source} pattern {Pattern}", def.Key, pattern);
                continue;
            }

            foreach (var path in paths)
            {
                var name = Path.GetFileName(path);
                if (seen.Add(name))
                {
                    try
                    {
                        // Reading FileInfo can fail if the file vanished or became inaccessible
                        // after listing; such files are left out rather than failing the whole
                        // listing.
                        var info = new FileInfo(path);
                        result.Add(new LogFileInfo
                        {
                            Name = name,
                            SizeBytes = info.Length,
                            LastWriteUtc = info.LastWriteTimeUtc
                        });
                    }
                    catch (FileNotFoundException)
                    {
                        // File vanished between listing and reading its info; skip.
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        _logger.LogWarning(ex, "Skipping log file {File} while listing {Source}: {Error}", path, def.Key, ex.Message);
                    }
                }
            }
        }

        // Newest-first by last-write timestamp.
        return result.OrderByDescending(f => f.LastWriteUtc).ToList();
    }

    /// <summary>
    /// Converts a glob to an anchored regex. For example, "supervisor-*.log" becomes
    /// "^supervisor-.*\.log$"; the anchors force a whole-name match, and case is ignored.
    /// </summary>
    private static bool MatchesPattern(string name, string pattern)
    {
        // Convert simple glob (* and ?) to regex.
        var regexPattern = "^" + System.Text.RegularExpressions.Regex.Escape(pattern)
            .Replace("\\*", ".*")
            .Replace("\\?", ".") + "$";

        return System.Text.RegularExpressions.Regex.IsMatch(name, regexPattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Virtual so a subclass can supply other definitions. Every lookup in this class goes through
    /// it, so an override changes listing, resolving and path checks together.
    /// </summary>
    protected virtual List<LogSourceDefinition> BuildDefinitions()
    {
        var defs = new List<LogSourceDefinition>
        {
            new(
                Key: "supervisor",
                DisplayName: "Supervisor",
                Directory: Path.Combine(ProgramData, "DRADEREX Controls", "DRADEREX.Eclipse", "Supervisor", "Logs"),
                Patterns: new[]
                {
                    "supervisor.log",
                    "supervisor.debug.log",
                    "supervisor.trace.log",
                    "supervisor-*.log",
                    "supervisor.debug-*.log",
                    "supervisor.trace-*.log",
                    "restart-after-install*.log"
                }),
            new(
                Key: "eclipse-server",
                DisplayName: "Eclipse Server",
                Directory: Path.Combine(ProgramData, "DRADEREX Controls", "DRADEREX.Eclipse.Server"),
                Patterns: new[]
                {
                    "Eclipse.Server.log",
                    "Eclipse.Server.*.log",
                    "Eclipse.Server.debug.log",
                    "Eclipse.Server.debug.*.log",
                    "Eclipse.Server.trace.log",
                    "Eclipse.Server.trace.*.log",
                    "Eclipse.Server.db.log",
                    "Eclipse.Server.db.*.log",
                    "Eclipse.Comm.log",
                    "Eclipse.Comm.*.log"
                }),
            new(
                Key: "eclipse-agent",
                DisplayName: "Eclipse Agent",
                Directory: Path.Combine(ProgramData, "DRADEREX Controls", "DRADEREX.Eclipse.Agent"),
                Patterns: new[]
                {
                    "Eclipse.Agent.log",
                    "Eclipse.Agent.*.log",
                    "Eclipse.Agent.debug.log",
                    "Eclipse.Agent.debug.*.log",
                    "Eclipse.Agent.trace.log",
                    "Eclipse.Agent.trace.*.log"
                })
        };

        // The classic source is added only when the detector reports an installation, and its
        // folder is whatever InstallPath returns.
        if (_classicDetector.IsClassicInstalled())
        {
            defs.Add(new LogSourceDefinition(
                Key: "eclipse-classic",
                DisplayName: "Eclipse Classic",
                Directory: _classicDetector.InstallPath,
                Patterns: new[] { "error.txt", "Debug-*.txt" }));
        }

        return defs;
    }

    /// <summary>
    /// Resolved once from the common application data folder and shared by the three fixed
    /// definitions.
    /// </summary>
    private static readonly string ProgramData =
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
}
