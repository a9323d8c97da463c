using DRADEREX.Eclipse.Models.Licensing;

namespace DRADEREX.Eclipse.Services.Backup;

/// <summary>
/// Persists DRADEREX portal backup credentials so they survive Eclipse upgrades. Before each
/// upgrade the portal fields are copied out here, and after the upgrade the cache is
/// consulted before calling the bootstrap endpoint.
/// </summary>
public interface IDraderexBackupCredentialCache
{
    /// <summary>Current cache contents, or <c>null</c> when nothing has been cached.</summary>
    DraderexBackupCredentials? Load();

    /// <summary>Snapshot the portal fields from <paramref name="portalConfig"/> into the cache.</summary>
    void Save(PortalBackupConfig portalConfig);

    /// <summary>Drop the cached entry.</summary>
    void Clear();
}

/// <summary>
/// DRADEREX's backup storage credentials as the licence gave them; the key is in plain text here.
/// </summary>
public class DraderexBackupCredentials
{
    public string AccountName { get; set; } = "";
    public string AccountKey { get; set; } = "";
    public string ContainerName { get; set; } = "";
    public int Version { get; set; }
    public DateTime? ExpiresOnUtc { get; set; }

    /// <summary>
    /// Expired, or expiring within a day.
    /// </summary>
    public bool IsExpiredOrNearExpiry() => ExpiresOnUtc is { } expires && expires <= DateTime.UtcNow.AddDays(1);
}
