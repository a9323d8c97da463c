using System.Text.Json;
using System.Text.Json.Nodes;
using DRADEREX.Eclipse.Configuration;

namespace DRADEREX.Eclipse.Services;

/// <summary>
/// Saves settings changed at run time.
/// </summary>
public interface IConfigurationPersistenceService
{
    /// <summary>
    /// Sets <paramref name="section"/>:<paramref name="key"/> to <paramref name="value"/>; false
    /// when it could not be saved.
    /// </summary>
    Task<bool> UpdateConfigurationAsync(string section, string key, string value);
}

/// <summary>
/// Writes the setting into <see cref="SupervisorPaths.ConfigOverridesPath"/>, keeping what the
/// file already holds. The program reads that file after appsettings.json and reloads it on change,
/// so the new value applies without a restart.
/// </summary>
public class ConfigurationPersistenceService : IConfigurationPersistenceService
{
    private readonly ILogger<ConfigurationPersistenceService> _logger;
    private readonly SemaphoreSlim _fileLock = new(1, 1);

    public ConfigurationPersistenceService(ILogger<ConfigurationPersistenceService> logger)
    {
        _logger = logger;
    }

    public async Task<bool> UpdateConfigurationAsync(string section, string key, string value)
    {
        var path = SupervisorPaths.ConfigOverridesPath;
        await _fileLock.WaitAsync();
        try
        {
            var root = File.Exists(path) ? JsonNode.Parse(await File.ReadAllTextAsync(path)) as JsonObject ?? new JsonObject() : new JsonObject();
            if (root[section] is not JsonObject sectionNode)
            {
                sectionNode = new JsonObject();
                root[section] = sectionNode;
            }

            sectionNode[key] = value;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await File.WriteAllTextAsync(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            _logger.LogInformation("Saved {Section}:{Key} to {Path}", section, key, path);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            _logger.LogError(ex, "Failed to save {Section}:{Key} to {Path}", section, key, path);
            return false;
        }
        finally
        {
            _fileLock.Release();
        }
    }
}
