using System;
using System.Threading.Tasks;

namespace DRADEREX.Eclipse.Services.Migration
{
    /// <summary>
    /// Service for migrating workload data between drives
    /// </summary>
    public interface IDataMigrationService
    {
        /// <summary>
        /// Migrate data for a specific workload to a new location
        /// </summary>
        /// <param name="workloadId">Workload to migrate</param>
        /// <param name="sourcePath">Source data directory</param>
        /// <param name="targetPath">Target data directory</param>
        /// <param name="progress">Progress reporting callback</param>
        /// <returns>Migration result</returns>
        Task<MigrationResult> MigrateWorkloadData(
            string workloadId,
            string sourcePath,
            string targetPath,
            IProgress<MigrationProgress>? progress = null);

        /// <summary>
        /// Create a backup of workload data
        /// </summary>
        Task<string> CreateBackup(string sourcePath);

        /// <summary>
        /// Verify integrity of migrated data
        /// </summary>
        Task<bool> VerifyDataIntegrity(string sourcePath, string targetPath);

        /// <summary>
        /// Get the size of a directory
        /// </summary>
        Task<long> GetDirectorySize(string path);
    }

    /// <summary>
    /// Result of a data migration operation
    /// </summary>
    public class MigrationResult
    {
        public string WorkloadId { get; set; } = string.Empty;
        /// <summary>
        /// False whenever Error is set. Every failure path returns a result instead of throwing.
        /// </summary>
        public bool Success { get; set; }
        public string? Error { get; set; }
        /// <summary>
        /// Set once the backup has been made, even if a later step fails.
        /// </summary>
        public string? BackupPath { get; set; }
        public string? TargetPath { get; set; }
        /// <summary>
        /// Set to the measured source size only on success, not counted during the copy.
        /// </summary>
        public long BytesMigrated { get; set; }
    }

    /// <summary>
    /// Progress information for migration operation
    /// </summary>
    public class MigrationProgress
    {
        public string WorkloadId { get; set; } = string.Empty;
        public string Phase { get; set; } = string.Empty;
        /// <summary>
        /// Rises 5, 20, then 20 to 80 during the copy, 85, and 100 on completion.
        /// </summary>
        public int PercentComplete { get; set; }
        public long BytesCopied { get; set; }
        /// <summary>
        /// Only filled in while data is being copied. It is zero in the other phases.
        /// </summary>
        public long TotalBytes { get; set; }
    }
}
