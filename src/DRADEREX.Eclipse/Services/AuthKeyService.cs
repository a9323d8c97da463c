using System.Security.Cryptography;
using System.Text;
using DRADEREX.Eclipse.Configuration;
using Microsoft.Extensions.Options;

namespace DRADEREX.Eclipse.Services;

/// <summary>
/// Keeps the Supervisor's key as plain text in supervisor.key under
/// <see cref="AuthenticationConfiguration.KeyDirectory"/> (by default a "keys" folder in the
/// Supervisor's data folder), so a local user can read it; a key is made at the first start.
/// </summary>
public class AuthKeyService : IAuthKeyService
{
    public const string KeyFileName = "supervisor.key";

    private readonly byte[] _key;

    public AuthKeyService(IOptions<SupervisorConfiguration> config, ILogger<AuthKeyService> logger)
    {
        var directory = config.Value.Authentication.KeyDirectory
            ?? Path.Combine(SupervisorPaths.SupervisorDataDirectory, "keys");
        _key = Encoding.UTF8.GetBytes(LoadOrCreateKey(directory, logger));
    }

    /// <summary>
    /// The key, for the Supervisor's own calls to its API.
    /// </summary>
    public string Key => Encoding.UTF8.GetString(_key);

    public bool ValidateKey(string key) =>
        CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(key), _key);

    private static string LoadOrCreateKey(string directory, ILogger logger)
    {
        var path = Path.Combine(directory, KeyFileName);
        if (File.Exists(path))
        {
            return File.ReadAllText(path).Trim();
        }

        Directory.CreateDirectory(directory);
        var key = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        File.WriteAllText(path, key);
        logger.LogInformation("Created the Supervisor API key at {Path}", path);
        return key;
    }
}
