/*
 * Tracks the last upload time and, per string key, each file's blob path, upload time, size and
 * source modification time.
 */
namespace DRADEREX.Eclipse.Services.Backup;

public class UploadState
{
    public DateTime? LastUploadTime { get; set; }
    public Dictionary<string, UploadedFileInfo> UploadedFiles { get; set; } = new();
}

public class UploadedFileInfo
{
    public string BlobPath { get; set; } = "";
    public DateTime UploadedAt { get; set; }
    public long SizeBytes { get; set; }
    public DateTime SourceLastModified { get; set; }
}
