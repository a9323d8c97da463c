/*
 * Contract for running a cloud upload pass and testing Azure storage credentials.
 */
namespace DRADEREX.Eclipse.Services.Backup;

public interface ICloudUploadManager
{
    Task RunUploadAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Returns a success flag paired with optional error text.
    /// </summary>
    Task<(bool Success, string? Error)> TestAzureConnectionAsync(string accountName, string accountKey, string containerName, CancellationToken cancellationToken = default);
}
