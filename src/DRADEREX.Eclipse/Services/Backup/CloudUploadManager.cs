/*
 * Uploads new or changed local backup files to an Azure blob container and records each upload in
 * the saved upload state. Credentials come either from the customer's configured account, with the
 * key passed through DpapiSecret.TryDecrypt, or from cached credentials that are not expired or
 * near expiry. With no usable credentials the run stops and is marked unhealthy. Blob names are
 * the prefix plus the file's path relative to LocalBackupPath.
 */
using Azure;
using Azure.Storage;
using Azure.Storage.Blobs;

namespace DRADEREX.Eclipse.Services.Backup;

/// <summary>
/// Uploads the files under LocalBackupPath that are new or changed since their last upload
/// (tracked by size and last write in UploadState) to blob storage, under RemoteFolderPrefix (or
/// the machine name). Customer Provided uses the customer's account with its key decrypted by
/// <see cref="DpapiSecret"/>; DRADEREX Managed the cached licence credentials. The blob endpoint
/// is Supervisor:Backup:BlobServiceUri, with {0} for the account name.
/// </summary>
public class CloudUploadManager : ICloudUploadManager
{
    private readonly ILogger<CloudUploadManager> _logger;
    private readonly IBackupService _backupService;
    private readonly IDraderexBackupCredentialCache _credentialCache;
    private readonly IConfiguration _configuration;

    public CloudUploadManager(
        ILogger<CloudUploadManager> logger,
        IBackupService backupService,
        IDraderexBackupCredentialCache credentialCache,
        IConfiguration configuration)
    {
        _logger = logger;
        _backupService = backupService;
        _credentialCache = credentialCache;
        _configuration = configuration;
    }

    public async Task RunUploadAsync(CancellationToken cancellationToken)
    {
        var config = _backupService.Configuration;
        var cloud = config.CloudUpload;
        var status = _backupService.Status.CloudUpload;
        if (!cloud.Enabled || cloud.StorageMode == AzureStorageMode.None) return;

        // Any mode other than CustomerProvided uses the credential cache; expired or nearly
        // expired cached credentials count as none.
        var (account, key, container) = cloud.StorageMode == AzureStorageMode.CustomerProvided
            ? (cloud.CustomerAzureAccountName, DpapiSecret.TryDecrypt(cloud.CustomerAzureAccountKeyEncrypted), cloud.CustomerAzureContainerName)
            : _credentialCache.Load() is { } creds && !creds.IsExpiredOrNearExpiry()
                ? (creds.AccountName, creds.AccountKey, creds.ContainerName)
                : (null, null, null);
        // A missing account, key or container stops the run before the upload state is read, so
        // nothing is saved.
        if (string.IsNullOrEmpty(account) || string.IsNullOrEmpty(key) || string.IsNullOrEmpty(container))
        {
            status.IsHealthy = false;
            status.LastError = "No usable storage credentials";
            return;
        }

        var state = await _backupService.LoadUploadStateAsync();
        // Slashes are trimmed from both ends of the prefix, so /site/ and site give the same blob
        // names; an empty or blank prefix uses the machine name.
        var prefix = string.IsNullOrWhiteSpace(cloud.RemoteFolderPrefix) ? Environment.MachineName : cloud.RemoteFolderPrefix.Trim('/');
        // A file is pending when the upload state has no entry for it or its size or last write
        // time differs from the recorded values. .tmp files are skipped, so a zip still being
        // written is not uploaded, and a missing backup folder gives an empty list.
        var pending = Directory.Exists(config.LocalBackupPath)
            ? Directory.EnumerateFiles(config.LocalBackupPath, "*", SearchOption.AllDirectories)
                .Select(path => new FileInfo(path))
                .Where(file => !file.Name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
                .Select(file => (File: file, Relative: Path.GetRelativePath(config.LocalBackupPath, file.FullName).Replace(Path.DirectorySeparatorChar, '/')))
                .Where(f => !state.UploadedFiles.TryGetValue(f.Relative, out var done)
                    || done.SizeBytes != f.File.Length || done.SourceLastModified != f.File.LastWriteTimeUtc)
                .ToList()
            : [];

        // PendingUploads starts at the full count and drops by one per finished upload, so after a
        // failure it shows how many files remain.
        status.PendingUploads = pending.Count;
        try
        {
            var client = CreateContainerClient(account, key, container);
            // The container is created when absent, so the first upload to a new container needs
            // no separate setup.
            await client.CreateIfNotExistsAsync(cancellationToken: cancellationToken);
            foreach (var (file, relative) in pending)
            {
                var blobPath = $"{prefix}/{relative}";
                await client.GetBlobClient(blobPath).UploadAsync(file.FullName, overwrite: true, cancellationToken);
                // The state entry is written as each file succeeds, so after a later failure the
                // files already uploaded are still recorded when the state is saved.
                state.UploadedFiles[relative] = new UploadedFileInfo
                {
                    BlobPath = blobPath,
                    UploadedAt = DateTime.UtcNow,
                    SizeBytes = file.Length,
                    SourceLastModified = file.LastWriteTimeUtc
                };
                status.TotalUploadedBytes += file.Length;
                status.PendingUploads--;
            }

            state.LastUploadTime = status.LastUpload = DateTime.UtcNow;
            status.IsHealthy = true;
            status.LastError = null;
            _logger.LogInformation("Uploaded {Count} backup file(s) to {Container}", pending.Count, container);
        }
        catch (Exception ex) when (ex is RequestFailedException or IOException or FormatException or AggregateException)
        {
            _logger.LogError(ex, "Cloud upload failed");
            status.IsHealthy = false;
            // Only the first line of the error message is kept, since storage errors can carry
            // multi-line details.
            status.LastError = ex.Message.Split('\n')[0];
        }

        await _backupService.SaveUploadStateAsync(state, cancellationToken);
    }

    public async Task<(bool Success, string? Error)> TestAzureConnectionAsync(string accountName, string accountKey, string containerName, CancellationToken cancellationToken = default)
    {
        try
        {
            var client = CreateContainerClient(accountName, accountKey, containerName);
            await client.CreateIfNotExistsAsync(cancellationToken: cancellationToken);
            await client.GetPropertiesAsync(cancellationToken: cancellationToken);
            return (true, null);
        }
        catch (Exception ex) when (ex is RequestFailedException or FormatException or ArgumentException or AggregateException)
        {
            _logger.LogWarning("Azure connection test for {Account}/{Container} failed: {Message}", accountName, containerName, ex.Message);
            // For storage errors the returned text is the HTTP status and error code followed by
            // the first message line; other errors return their message unchanged.
            return (false, ex is RequestFailedException failed ? $"{failed.Status} {failed.ErrorCode}: {failed.Message.Split('\n')[0]}" : ex.Message);
        }
    }

    private BlobContainerClient CreateContainerClient(string accountName, string accountKey, string containerName)
    {
        // The account name fills {0} in the configured template, or in the default public blob
        // endpoint when none is set.
        var serviceUri = string.Format(_configuration["Supervisor:Backup:BlobServiceUri"] ?? "https://{0}.blob.core.windows.net", accountName);
        // Limits each request to one retry and a 30-second network timeout, so an unreachable
        // endpoint fails quickly.
        var options = new BlobClientOptions { Retry = { MaxRetries = 1, NetworkTimeout = TimeSpan.FromSeconds(30) } };
        return new BlobServiceClient(new Uri(serviceUri), new StorageSharedKeyCredential(accountName, accountKey), options)
            .GetBlobContainerClient(containerName);
    }
}
