/*
 * Walks the ravendb and classic/snapshots folders under LocalBackupPath and deletes every
 * top-level file or folder whose last write is older than the cutoff. A failure on one entry is
 * logged and the walk continues.
 */
namespace DRADEREX.Eclipse.Services.Backup;

/// <summary>
/// Deletes RavenDB backups and Classic snapshots last written more than RetentionDays ago. The
/// per-month Classic history zips are kept: each is the only copy of its month.
/// </summary>
public class BackupRetentionManager : IBackupRetentionManager
{
    private readonly ILogger<BackupRetentionManager> _logger;
    private readonly IBackupService _backupService;

    public BackupRetentionManager(ILogger<BackupRetentionManager> logger, IBackupService backupService)
    {
        _logger = logger;
        _backupService = backupService;
    }

    public Task RunRetentionAsync(CancellationToken cancellationToken)
    {
        var config = _backupService.Configuration;
        // RetentionDays below 1 is raised to 1, so a zero or negative setting keeps one day
        // instead of deleting everything; 30 gives a cutoff of now minus 30 days.
        var cutoff = DateTime.UtcNow.AddDays(-Math.Max(1, config.RetentionDays));
        foreach (var folder in new[] { Path.Combine(config.LocalBackupPath, "ravendb"), Path.Combine(config.LocalBackupPath, "classic", "snapshots") })
        {
            if (!Directory.Exists(folder)) continue;
            // Only direct children are checked; a folder's own write time decides whether its
            // whole tree is removed.
            foreach (var entry in new DirectoryInfo(folder).EnumerateFileSystemInfos())
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (entry.LastWriteTimeUtc >= cutoff) continue;
                try
                {
                    if (entry is DirectoryInfo directory) directory.Delete(recursive: true);
                    else entry.Delete();
                    _logger.LogInformation("Deleted backup {Path} (older than {Days} days)", entry.FullName, config.RetentionDays);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    _logger.LogWarning(ex, "Could not delete old backup {Path}", entry.FullName);
                }
            }
        }

        return Task.CompletedTask;
    }
}
