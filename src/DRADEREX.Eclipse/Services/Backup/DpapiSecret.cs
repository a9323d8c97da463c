using System.Security.Cryptography;
using System.Text;
using DRADEREX.Eclipse.Configuration;

namespace DRADEREX.Eclipse.Services.Backup;

/// <summary>
/// Keeps a secret (the customer's storage key) encrypted at rest. On Windows through DPAPI for the
/// machine; elsewhere with AES-GCM under a random key kept, readable by its owner only, in the
/// Supervisor's data folder (keys/secret.key).
/// </summary>
public static class DpapiSecret
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("DRADEREX.Eclipse.Supervisor.Backup");

    public static string Encrypt(string plainText)
    {
        var data = Encoding.UTF8.GetBytes(plainText);
        if (OperatingSystem.IsWindows())
        {
            return Convert.ToBase64String(ProtectedData.Protect(data, Entropy, DataProtectionScope.LocalMachine));
        }

        var nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
        var tag = new byte[AesGcm.TagByteSizes.MaxSize];
        var cipher = new byte[data.Length];
        using (var aes = new AesGcm(LoadKey(), tag.Length))
        {
            aes.Encrypt(nonce, data, cipher, tag, Entropy);
        }

        return Convert.ToBase64String([.. nonce, .. tag, .. cipher]);
    }

    /// <summary>
    /// Null when the text is empty, was not made by <see cref="Encrypt"/> here, or was altered.
    /// </summary>
    public static string? TryDecrypt(string? encrypted)
    {
        if (string.IsNullOrEmpty(encrypted)) return null;
        try
        {
            var bytes = Convert.FromBase64String(encrypted);
            if (OperatingSystem.IsWindows())
            {
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(bytes, Entropy, DataProtectionScope.LocalMachine));
            }

            var nonceSize = AesGcm.NonceByteSizes.MaxSize;
            var tagSize = AesGcm.TagByteSizes.MaxSize;
            var plain = new byte[bytes.Length - nonceSize - tagSize];
            using var aes = new AesGcm(LoadKey(), tagSize);
            aes.Decrypt(bytes.AsSpan(0, nonceSize), bytes.AsSpan(nonceSize + tagSize), bytes.AsSpan(nonceSize, tagSize), plain, Entropy);
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException)
        {
            return null;
        }
    }

    private static byte[] LoadKey()
    {
        var path = Path.Combine(SupervisorPaths.SupervisorDataDirectory, "keys", "secret.key");
        if (File.Exists(path)) return File.ReadAllBytes(path);

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var key = RandomNumberGenerator.GetBytes(32);
        File.WriteAllBytes(path, key);
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        return key;
    }
}
