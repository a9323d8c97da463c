/*
 * Records the last classic backup result and, per string key in HistoryMonths, when that month was
 * zipped, the zip size and a fingerprint of path, size and write time for each file.
 */
namespace DRADEREX.Eclipse.Services.Backup;

public class ClassicBackupState
{
    public DateTime? LastBackupTime { get; set; }
    public string? LastError { get; set; }
    public int LastActiveFileCount { get; set; }
    public long LastBackupSizeBytes { get; set; }
    public Dictionary<string, HistoryMonthState> HistoryMonths { get; set; } = new();
}

public class HistoryMonthState
{
    public DateTime LastZippedUtc { get; set; }
    public long ZipSizeBytes { get; set; }
    public List<HistoryFileFingerprint> Files { get; set; } = [];
}

public class HistoryFileFingerprint
{
    public string RelativePath { get; set; } = "";
    public long SizeBytes { get; set; }
    public DateTime LastWriteTimeUtc { get; set; }
}
