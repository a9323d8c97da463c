namespace DRADEREX.Eclipse.Services.Migration;

/// <summary>
/// Interface for data migration operations
/// </summary>
public interface IDataMigrationService
{
    /// <summary>
    /// Migrates workload data from source to target location
    /// </summary>
    Task<MigrationResult> MigrateWorkloadData(string workloadId, string sourcePath, string targetPath, IProgress<MigrationProgress>? progress = null);

    /// <summary>
    /// Creates a backup of data before migration
    /// </summary>
    Task<string> CreateBackup(string sourcePath);

    /// <summary>
    /// Verifies data integrity after migration
    /// </summary>
    Task<bool> VerifyDataIntegrity(string sourcePath, string targetPath);

    /// <summary>
    /// Gets the size of a directory in bytes
    /// </summary>
    Task<long> GetDirectorySize(string path);
}
