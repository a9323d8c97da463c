/*
 * Copies one workload's data directory to a new location in stages. It first checks that the
 * source exists and that the target drive has room, then copies the source to a timestamped
 * sibling backup, copies the files to the target while reporting progress, and finally compares
 * the two trees. MigrateWorkloadData drives this sequence and turns each failure into a
 * MigrationResult with Success false and an Error instead of letting an exception escape.
 * CreateBackup, VerifyDataIntegrity and GetDirectorySize are public and can also be called on
 * their own. Progress is reported in fixed phase steps of 5, 20, 85 and 100 percent, and the copy
 * phase fills the range from 20 to 80.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace DRADEREX.Eclipse.Services.Migration
{
    /// <summary>
    /// Implementation of data migration service
    /// </summary>
    public class DataMigrationService : IDataMigrationService
    {
        private readonly ILogger<DataMigrationService> _logger;

        public DataMigrationService(ILogger<DataMigrationService> logger)
        {
            _logger = logger;
        }

        public async Task<MigrationResult> MigrateWorkloadData(
            string workloadId,
            string sourcePath,
            string targetPath,
            IProgress<MigrationProgress>? progress = null)
        {
            // The result is created before the try so that every return path, including the catch,
            // carries the WorkloadId.
            var result = new MigrationResult { WorkloadId = workloadId };

            try
            {
                // Validate source exists
                if (!Directory.Exists(sourcePath))
                {
                    result.Success = false;
                    result.Error = $"Source directory does not exist: {sourcePath}";
                    return result;
                }

                // Calculate source size
                var sourceSize = await GetDirectorySize(sourcePath);
                
                // Check target drive has enough space
                var targetDrive = new DriveInfo(Path.GetPathRoot(targetPath) ?? "C:");
                // The target drive must have 1.2 times the source size free, with the fraction
                // truncated. For example, a 10 GB source needs at least 12 GB available on the
                // target root.
                if (targetDrive.AvailableFreeSpace < (long)(sourceSize * 1.2)) // 20% buffer
                {
                    result.Success = false;
                    result.Error = $"Insufficient disk space. Need {FormatBytes((long)(sourceSize * 1.2))}, available: {FormatBytes(targetDrive.AvailableFreeSpace)}";
                    return result;
                }

                // Create backup first
                progress?.Report(new MigrationProgress
                {
                    WorkloadId = workloadId,
                    Phase = "Creating backup",
                    PercentComplete = 5
                });
                
                // The backup is taken before anything is written to the target. If the backup
                // throws, the exception reaches the catch below and the migration stops with that
                // message.
                result.BackupPath = await CreateBackup(sourcePath);

                // Copy data with progress tracking
                progress?.Report(new MigrationProgress
                {
                    WorkloadId = workloadId,
                    Phase = "Copying data",
                    PercentComplete = 20
                });

                // A target that already held data is kept if the migration fails.
                var targetExisted = Directory.Exists(targetPath);
                // CreateDirectory does nothing when the folder already exists. Target files with
                // the same names are overwritten, and any extra files in the target make the
                // file-list check in VerifyDataIntegrity fail.
                Directory.CreateDirectory(targetPath);
                await CopyDirectoryWithProgress(
                    sourcePath, targetPath, sourceSize,
                    (current, total) =>
                    {
                        // The fraction is computed in double before it is scaled into the 20 to 80
                        // band. For example, 3 GB copied of 10 GB gives 20 + 18 = 38.
                        var percent = 20 + (int)((double)current / total * 60); // 20% to 80%
                        progress?.Report(new MigrationProgress
                        {
                            WorkloadId = workloadId,
                            Phase = "Copying data",
                            PercentComplete = percent,
                            BytesCopied = current,
                            TotalBytes = total
                        });
                    });

                // Verify data integrity
                progress?.Report(new MigrationProgress
                {
                    WorkloadId = workloadId,
                    Phase = "Verifying data",
                    PercentComplete = 85
                });

                var integrityValid = await VerifyDataIntegrity(sourcePath, targetPath);
                if (!integrityValid)
                {
                    result.Success = false;
                    result.Error = "Data integrity verification failed";
                    
                    // Cleanup failed migration
                    try
                    {
                        // Only a target that this migration created is removed. The backup and the
                        // source stay in place.
                        if (!targetExisted)
                        {
                            // This is a recursive delete, so everything under a newly created
                            // target goes, including partial copies.
                            Directory.Delete(targetPath, true);
                        }
                    }
                    catch (Exception cleanupEx)
                    {
                        // A cleanup failure is only logged, and the result still reports the
                        // integrity failure.
                        _logger.LogError(cleanupEx, "Failed to cleanup after failed migration");
                    }
                    
                    return result;
                }

                progress?.Report(new MigrationProgress
                {
                    WorkloadId = workloadId,
                    Phase = "Complete",
                    PercentComplete = 100
                });

                result.Success = true;
                result.TargetPath = targetPath;
                // BytesMigrated is the size measured before the copy, not a count of bytes
                // written.
                result.BytesMigrated = sourceSize;

                _logger.LogInformation("Successfully migrated {WorkloadId} data from {Source} to {Target} ({Size})",
                    workloadId, sourcePath, targetPath, FormatBytes(sourceSize));

                return result;
            }
            catch (Exception ex)
            {
                // Any exception from sizing, the drive check, backup, copy or progress reporting
                // ends here, and the result keeps only the exception message.
                _logger.LogError(ex, "Failed to migrate data for {WorkloadId}", workloadId);
                result.Success = false;
                result.Error = ex.Message;
                return result;
            }
        }

        /// <summary>
        /// The backup is written next to the source as a sibling named with a local-time suffix to
        /// the second. Two backups of the same source within one second share a path, so the second
        /// writes into the first.
        /// </summary>
        public async Task<string> CreateBackup(string sourcePath)
        {
            var timestamp = DateTime.Now.ToString("yyyyMMddHHmmss");
            var backupPath = $"{sourcePath}.backup-{timestamp}";
            
            _logger.LogInformation("Creating backup of {Source} to {Backup}", sourcePath, backupPath);

            if (OperatingSystem.IsWindows())
            {
                // Use robocopy for efficient Windows backup
                using var process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = "robocopy",
                        Arguments = $"\"{sourcePath}\" \"{backupPath}\" /E /MT:8 /R:3 /W:10",
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true
                    }
                };

                process.Start();
                // Both redirected streams are read at the same time as the wait, so a full output
                // pipe cannot stall robocopy. The text that is read is not used.
                var outputTask = process.StandardOutput.ReadToEndAsync();
                var errorTask = process.StandardError.ReadToEndAsync();
                await process.WaitForExitAsync();
                await Task.WhenAll(outputTask, errorTask);

                // Robocopy returns success codes 0-7
                if (process.ExitCode > 7)
                {
                    // Exit codes 8 and above throw here, and MigrateWorkloadData reports the
                    // exception's message.
                    throw new Exception($"Backup failed with exit code {process.ExitCode}");
                }
            }
            else
            {
                // Copy recursively on other systems
                await CopyDirectoryAsync(sourcePath, backupPath);
            }

            return backupPath;
        }

        /// <summary>
        /// Runs three checks in turn: identical relative file lists, equal lengths on a sample, and
        /// SHA-256 comparison for sampled files with database-like extensions. Empty directories
        /// are not compared, because only files are listed.
        /// </summary>
        public async Task<bool> VerifyDataIntegrity(string sourcePath, string targetPath)
        {
            try
            {
                // Compare file counts and structure
                var sourceFiles = Directory.GetFiles(sourcePath, "*", SearchOption.AllDirectories)
                    .Select(f => GetRelativePath(sourcePath, f))
                    .OrderBy(f => f)
                    .ToList();

                var targetFiles = Directory.GetFiles(targetPath, "*", SearchOption.AllDirectories)
                    .Select(f => GetRelativePath(targetPath, f))
                    .OrderBy(f => f)
                    .ToList();

                // Both lists are sorted the same way, so any missing, extra or renamed file,
                // including a change only in letter case, breaks the sequence match.
                if (!sourceFiles.SequenceEqual(targetFiles))
                {
                    _logger.LogError("File structure mismatch between source and target");
                    return false;
                }

                // Verify file sizes on an evenly spread sample for performance
                var filesToCheck = sourceFiles.Count > 100
                    ? sourceFiles.Where((f, i) => i % (sourceFiles.Count / 100) == 0).ToList()
                    : sourceFiles;

                // When there are more than 100 files, every (count / 100)th file is checked. For
                // example, 250 files give a step of 2 and 125 checked files, and 1000 files give
                // 100 checked files.
                foreach (var relPath in filesToCheck)
                {
                    var sourceFile = Path.Combine(sourcePath, relPath);
                    var targetFile = Path.Combine(targetPath, relPath);
                    
                    var sourceInfo = new FileInfo(sourceFile);
                    var targetInfo = new FileInfo(targetFile);
                    
                    if (sourceInfo.Length != targetInfo.Length)
                    {
                        _logger.LogError("File size mismatch for {File}", relPath);
                        return false;
                    }

                    // Quick checksum for critical files
                    if (IsCriticalFile(relPath))
                    {
                        // Each whole file is read for hashing, and critical files outside the
                        // sample are never hashed.
                        var sourceHash = await ComputeFileHash(sourceFile);
                        var targetHash = await ComputeFileHash(targetFile);
                        
                        if (sourceHash != targetHash)
                        {
                            _logger.LogError("Checksum mismatch for {File}", relPath);
                            return false;
                        }
                    }
                }

                return true;
            }
            catch(Exception ex)
            {
                // I/O errors, such as a file vanishing or access being denied, count as a failed
                // verification rather than an exception.
                _logger.LogError(ex, "Error during integrity verification");
                return false;
            }
        }

        /// <summary>
        /// Sums the lengths of every file in the tree on a pool thread, and returns 0 for a tree
        /// that holds no files.
        /// </summary>
        public async Task<long> GetDirectorySize(string path)
        {
            return await Task.Run(() =>
            {
                var directoryInfo = new DirectoryInfo(path);
                return directoryInfo.EnumerateFiles("*", SearchOption.AllDirectories)
                    .Sum(file => file.Length);
            });
        }

        /// <summary>
        /// Walks the files as one flat list and creates each parent folder as it goes, so empty
        /// source folders are not recreated. The callback runs after each file with the running
        /// total.
        /// </summary>
        private async Task CopyDirectoryWithProgress(string sourcePath, string targetPath, long totalSize, Action<long, long> progressCallback)
        {
            long bytesCopied = 0;

            foreach (var sourceFile in Directory.GetFiles(sourcePath, "*", SearchOption.AllDirectories))
            {
                var relativePath = GetRelativePath(sourcePath, sourceFile);
                var targetFile = Path.Combine(targetPath, relativePath);
                var targetDir = Path.GetDirectoryName(targetFile);

                // GetDirectoryName returns null only for a root path, which has no parent to
                // create.
                if (targetDir != null)
                {
                    Directory.CreateDirectory(targetDir);
                }

                await CopyFileAsync(sourceFile, targetFile);
                
                var fileInfo = new FileInfo(sourceFile);
                bytesCopied += fileInfo.Length;
                progressCallback(bytesCopied, totalSize);
            }
        }

        /// <summary>
        /// Copies the files first and then recurses into each subfolder, which also recreates empty
        /// folders.
        /// </summary>
        private async Task CopyDirectoryAsync(string sourcePath, string targetPath)
        {
            Directory.CreateDirectory(targetPath);

            foreach (var file in Directory.GetFiles(sourcePath))
            {
                var fileName = Path.GetFileName(file);
                var targetFile = Path.Combine(targetPath, fileName);
                await CopyFileAsync(file, targetFile);
            }

            foreach (var dir in Directory.GetDirectories(sourcePath))
            {
                var dirName = Path.GetFileName(dir);
                var targetDir = Path.Combine(targetPath, dirName);
                await CopyDirectoryAsync(dir, targetDir);
            }
        }

        private async Task CopyFileAsync(string sourceFile, string targetFile)
        {
            // FileMode.Create truncates an existing target file. Both streams are opened for
            // asynchronous I/O with an 81920-byte buffer.
            using var sourceStream = new FileStream(sourceFile, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
            using var targetStream = new FileStream(targetFile, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);
            await sourceStream.CopyToAsync(targetStream);
        }

        private string GetRelativePath(string basePath, string fullPath)
        {
            // The trailing separator marks the base as a directory. For example, base C:\data and
            // file C:\data\sub\a.db give "sub/a.db", which becomes "sub\a.db" after the slash
            // replacement and unescaping of sequences such as %20.
            var baseUri = new Uri(basePath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);
            var fullUri = new Uri(fullPath);
            return Uri.UnescapeDataString(baseUri.MakeRelativeUri(fullUri).ToString().Replace('/', Path.DirectorySeparatorChar));
        }

        private bool IsCriticalFile(string relativePath)
        {
            var criticalExtensions = new[] { ".db", ".mdf", ".ldf", ".dat", ".idx" };
            // The extension is lowered first, so ".DB" matches ".db".
            var extension = Path.GetExtension(relativePath).ToLowerInvariant();
            return criticalExtensions.Contains(extension);
        }

        private async Task<string> ComputeFileHash(string filePath)
        {
            using var sha256 = SHA256.Create();
            using var stream = File.OpenRead(filePath);
            var hash = await sha256.ComputeHashAsync(stream);
            // Base64 turns the hash into a string, so the two hashes can be compared with string
            // equality.
            return Convert.ToBase64String(hash);
        }

        private string FormatBytes(long bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            int order = 0;
            double size = bytes;
            
            // Divides by 1024 until the value drops below 1024 or the unit reaches TB. For
            // example, 1536 gives "1.5 KB", with at most two decimals shown.
            while (size >= 1024 && order < sizes.Length - 1)
            {
                order++;
                size = size / 1024;
            }
            
            return $"{size:0.##} {sizes[order]}";
        }
    }
}
