using System.Text.Json;
using DRADEREX.Eclipse.Configuration;
using DRADEREX.Eclipse.Models.Licensing;
using Microsoft.Extensions.Options;

namespace DRADEREX.Eclipse.Services.Backup;

/// <summary>
/// Keeps the DRADEREX backup credentials from the licence in draderex-backup-credentials.json in
/// the state directory, the account key encrypted with <see cref="DpapiSecret"/>.
/// </summary>
public class DraderexBackupCredentialCache : IDraderexBackupCredentialCache
{
    private readonly string _path;

    public DraderexBackupCredentialCache(IOptions<SupervisorConfiguration> configuration)
    {
        _path = Path.Combine(configuration.Value.StateDirectory, "draderex-backup-credentials.json");
    }

    public DraderexBackupCredentials? Load()
    {
        if (!File.Exists(_path)) return null;
        var stored = JsonSerializer.Deserialize<DraderexBackupCredentials>(File.ReadAllText(_path));
        var key = DpapiSecret.TryDecrypt(stored?.AccountKey);
        if (stored == null || key == null) return null;
        stored.AccountKey = key;
        return stored;
    }

    /// <summary>
    /// Stores the licence's credentials, or clears them when the licence offers no DRADEREX backup.
    /// </summary>
    public void Save(PortalBackupConfig portalConfig)
    {
        if (!portalConfig.DraderexBackupAvailable || string.IsNullOrEmpty(portalConfig.DraderexAzureAccountKey))
        {
            Clear();
            return;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(new DraderexBackupCredentials
        {
            AccountName = portalConfig.DraderexAzureAccountName ?? "",
            AccountKey = DpapiSecret.Encrypt(portalConfig.DraderexAzureAccountKey),
            ContainerName = portalConfig.DraderexAzureContainerName ?? "",
            Version = portalConfig.CredentialsVersion,
            ExpiresOnUtc = portalConfig.CredentialsExpiry
        }));
    }

    public void Clear()
    {
        if (File.Exists(_path)) File.Delete(_path);
    }
}
