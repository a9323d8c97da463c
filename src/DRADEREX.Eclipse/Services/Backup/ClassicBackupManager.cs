/*
 * Runs one Classic backup pass. It collects every file under the source folder that no exclude
 * pattern matches on any path segment, then splits the files at the start of the current UTC
 * month. Files from the current month are zipped into a new timestamped snapshot on every run.
 * Older files are grouped by month, and a month's history zip is rebuilt only when its file
 * fingerprints differ from those recorded in the Classic state. The state is saved after both
 * success and a caught I/O failure.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;
using DRADEREX.Eclipse.Services.Licensing;

namespace DRADEREX.Eclipse.Services.Backup;

/// <summary>
/// Backs up the Eclipse Classic folder (EclipsePathOverride, or where the detector finds Classic)
/// into &lt;LocalBackupPath&gt;/classic, leaving out what ExcludePatterns match in any part of a
/// path. Files changed this month go into a new snapshot, snapshots/active-&lt;time&gt;.zip; older
/// files go into one history/&lt;yyyy-MM&gt;.zip per month of their last change, rewritten only
/// when that month's files changed since the zip was made.
/// </summary>
public class ClassicBackupManager : IClassicBackupManager
{
    private readonly ILogger<ClassicBackupManager> _logger;
    private readonly IBackupService _backupService;
    private readonly EclipseClassicDetector _classicDetector;

    public ClassicBackupManager(ILogger<ClassicBackupManager> logger, IBackupService backupService, EclipseClassicDetector classicDetector)
    {
        _logger = logger;
        _backupService = backupService;
        _classicDetector = classicDetector;
    }

    public async Task RunBackupAsync(CancellationToken cancellationToken)
    {
        var config = _backupService.Configuration;
        var status = _backupService.Status.Classic;
        if (!config.Classic.Enabled) return;

        var state = await _backupService.LoadClassicStateAsync();
        // With no override the detector's path is used; a null or missing folder fails the
        // existence check and ends up in the I/O catch below as a DirectoryNotFoundException.
        var source = config.Classic.EclipsePathOverride ?? _classicDetector.InstallPath;
        try
        {
            if (!Directory.Exists(source))
                throw new DirectoryNotFoundException($"Eclipse Classic folder not found: {source}");

            var excludes = config.Classic.ExcludePatterns.Select(GlobToRegex).ToList();
            // Each segment of the relative path is tested, so a pattern like *.log excludes
            // matching files and a pattern like temp excludes every folder of that name with its
            // contents.
            var files = Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories)
                .Select(path => new FileInfo(path))
                .Select(file => (File: file, Relative: Path.GetRelativePath(source, file.FullName)))
                .Where(f => !f.Relative.Split(Path.DirectorySeparatorChar).Any(part => excludes.Any(e => e.IsMatch(part))))
                .ToList();

            var now = DateTime.UtcNow;
            var monthStart = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc);
            var target = Path.Combine(config.LocalBackupPath, "classic");
            // Files written on or after the first of the current UTC month go into the snapshot
            // even if they are unchanged since the last run, so every snapshot is a full copy of
            // this month's files.
            var active = files.Where(f => f.File.LastWriteTimeUtc >= monthStart).ToList();
            var snapshot = Path.Combine(target, "snapshots", $"active-{now:yyyyMMdd-HHmmss}.zip");
            WriteZip(snapshot, active);
            long size = new FileInfo(snapshot).Length;

            // Months are keyed by the yyyy-MM of the UTC last write time, and the key is also the
            // history zip's file name.
            foreach (var month in files.Where(f => f.File.LastWriteTimeUtc < monthStart).GroupBy(f => f.File.LastWriteTimeUtc.ToString("yyyy-MM")))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Fingerprints are sorted ordinally by path, so the pairwise comparison in
                // SameFiles does not depend on enumeration order.
                var fingerprints = month
                    .Select(f => new HistoryFileFingerprint { RelativePath = f.Relative, SizeBytes = f.File.Length, LastWriteTimeUtc = f.File.LastWriteTimeUtc })
                    .OrderBy(f => f.RelativePath, StringComparer.Ordinal)
                    .ToList();
                var zip = Path.Combine(target, "history", $"{month.Key}.zip");
                // A month is rezipped when it has no saved entry, its zip is missing, or any of
                // its files was added, removed, resized or rewritten.
                if (!state.HistoryMonths.TryGetValue(month.Key, out var known) || !File.Exists(zip) || !SameFiles(known.Files, fingerprints))
                {
                    WriteZip(zip, month.ToList());
                    state.HistoryMonths[month.Key] = new HistoryMonthState { LastZippedUtc = now, ZipSizeBytes = new FileInfo(zip).Length, Files = fingerprints };
                    _logger.LogInformation("Classic history for {Month} zipped ({Count} files)", month.Key, fingerprints.Count);
                }

                // The total counts the new snapshot plus the recorded zip size of every month
                // present now, unchanged months included.
                size += state.HistoryMonths[month.Key].ZipSizeBytes;
            }

            state.LastBackupTime = status.LastBackup = now;
            state.LastActiveFileCount = status.ActiveFilesCount = active.Count;
            state.LastBackupSizeBytes = size;
            status.BackupSizeBytes = size;
            status.HistoryMonthsBackedUp = state.HistoryMonths.Count;
            state.LastError = status.LastError = null;
            status.IsHealthy = true;
            _logger.LogInformation("Classic backup written to {Snapshot} ({Count} active files)", snapshot, active.Count);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors are caught, and they mark the run unhealthy; any other
            // exception escapes without saving the state.
            _logger.LogError(ex, "Classic backup failed");
            state.LastError = status.LastError = ex.Message;
            status.IsHealthy = false;
        }

        await _backupService.SaveClassicStateAsync(state, cancellationToken);
    }

    private static void WriteZip(string path, IReadOnlyList<(FileInfo File, string Relative)> files)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The zip is built under a .tmp name and then moved over the target, so an interrupted
        // write never replaces an existing zip.
        var temp = path + ".tmp";
        using (var zip = ZipFile.Open(temp, ZipArchiveMode.Create))
        {
            foreach (var (file, relative) in files)
            {
                zip.CreateEntryFromFile(file.FullName, relative.Replace(Path.DirectorySeparatorChar, '/'));
            }
        }

        File.Move(temp, path, overwrite: true);
    }

    /// <summary>
    /// Both lists must be in the same ordinal path order; a different count ends the check before
    /// any pairing.
    /// </summary>
    private static bool SameFiles(List<HistoryFileFingerprint> known, List<HistoryFileFingerprint> current) =>
        known.Count == current.Count && known.Zip(current).All(p =>
            p.First.RelativePath == p.Second.RelativePath && p.First.SizeBytes == p.Second.SizeBytes && p.First.LastWriteTimeUtc == p.Second.LastWriteTimeUtc);

    /// <summary>
    /// Only * and ? are wildcards, and the pattern must match the whole segment, ignoring case;
    /// *.tmp matches Data.TMP but not a.tmp.bak.
    /// </summary>
    private static Regex GlobToRegex(string pattern) =>
        new("^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase);
}
