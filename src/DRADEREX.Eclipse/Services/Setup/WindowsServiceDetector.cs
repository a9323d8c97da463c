using System.IO;
using Microsoft.Win32;
using System.Text.RegularExpressions;

namespace DRADEREX.Eclipse.Services.Setup;

/// <summary>
/// Detects existing Eclipse Pro installations running as Windows services
/// </summary>
public class WindowsServiceDetector
{
    private readonly ILogger<WindowsServiceDetector> _logger;
    /// <summary>
    /// Probed in this order; names absent on the machine are skipped and do not fail detection.
    /// </summary>
    private readonly string[] _eclipseProServiceNames = { "RavenDB", "DRADEREXEclipseProServer", "DRADEREXEclipseProAgent" };
    /// <summary>
    /// Tried in order and the first match wins, so "--config" is preferred over "--configFile",
    /// "/config:" and "-c". Quotes are optional: a quoted value runs to its closing quote, an
    /// unquoted one to the next space.
    /// </summary>
    private readonly string[] _configFilePatterns = { 
        @"--config\s+""?((?<="")[^""]+|[^""\s]+)""?", 
        @"--configFile\s+""?((?<="")[^""]+|[^""\s]+)""?", 
        @"/config:""?((?<="")[^""]+|[^""\s]+)""?",
        @"-c\s+""?((?<="")[^""]+|[^""\s]+)""?"
    };

    public WindowsServiceDetector(ILogger<WindowsServiceDetector> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Detect if any Eclipse Pro services are installed on this system
    /// </summary>
    public ExistingProInstallation DetectProServices()
    {
        var result = new ExistingProInstallation();

        if (!OperatingSystem.IsWindows())
        {
            _logger.LogDebug("Not running on Windows, skipping service detection");
            return result;
        }

        try
        {
            foreach (var serviceName in _eclipseProServiceNames)
            {
                try
                {
                    // Constructing the controller does not touch the service; reading Status
                    // throws InvalidOperationException when the name is not installed.
                    using var serviceController = new System.ServiceProcess.ServiceController(serviceName);
                    var status = serviceController.Status;
                    
                    result.Services.Add(new DetectedService
                    {
                        Name = serviceName,
                        DisplayName = serviceController.DisplayName,
                        Status = status.ToString(),
                        IsRunning = status == System.ServiceProcess.ServiceControllerStatus.Running,
                        StartType = serviceController.StartType.ToString(),
                        Path = GetServiceExecutablePath(serviceName)
                    });

                    _logger.LogInformation("Detected Windows service: {ServiceName} ({Status})", serviceName, status);
                }
                catch (InvalidOperationException)
                {
                    // Service doesn't exist
                    _logger.LogDebug("Service {ServiceName} not found", serviceName);
                }
            }

            // True when at least one listed service exists, whether running or stopped.
            result.HasProInstallation = result.Services.Any();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error detecting Windows services");
        }

        return result;
    }

    /// <summary>
    /// Get the executable path for a Windows service
    /// </summary>
    private string? GetServiceExecutablePath(string serviceName)
    {
        if (!OperatingSystem.IsWindows())
            return null;

        try
        {
            // Try to get the path from the service registry key
            using var key = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{serviceName}");
            if (key != null)
            {
                var imagePath = key.GetValue("ImagePath")?.ToString();
                if (!string.IsNullOrEmpty(imagePath))
                {
                    // A quoted executable is taken from between its quotes, without the arguments
                    // that follow it.
                    return imagePath.StartsWith('"') ? ParseCommandLine(imagePath).executablePath : imagePath;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to get executable path for service {ServiceName}", serviceName);
        }

        return null;
    }

    /// <summary>
    /// Extract comprehensive configuration from an existing Eclipse Pro Windows service
    /// </summary>
    public async Task<ServiceConfiguration?> ExtractServiceConfiguration(string serviceName)
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            var config = new ServiceConfiguration { ServiceName = serviceName };

            // Get registry configuration
            using var key = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{serviceName}");
            if (key == null)
            {
                return null;
            }

            var imagePath = key.GetValue("ImagePath")?.ToString();
            if (string.IsNullOrEmpty(imagePath))
            {
                return null;
            }

            config.FullCommandLine = imagePath;

            // Parse executable path and arguments
            var (executablePath, arguments) = ParseCommandLine(imagePath);
            config.ExecutablePath = executablePath;
            config.Arguments = arguments;
            // An empty string, not null, when the path has no directory, so Path.Combine later
            // still works.
            config.WorkingDirectory = Path.GetDirectoryName(executablePath) ?? "";

            // Extract configuration file path from arguments
            config.ConfigFilePath = ExtractConfigFilePath(arguments);

            // Extract environment variables from service registry: the "Environment" multi-string
            // value holds NAME=value entries
            if (key.GetValue("Environment") is string[] environment)
            {
                foreach (var entry in environment)
                {
                    var separator = entry.IndexOf('=');
                    var value = separator > 0 ? entry[(separator + 1)..] : "";
                    if (!string.IsNullOrEmpty(value))
                    {
                        // Empty values and entries without a name are dropped; a later entry with
                        // the same name wins.
                        config.EnvironmentVariables[entry[..separator]] = value;
                    }
                }
            }

            // Service-specific parsing
            await ExtractServiceSpecificConfiguration(config);

            return config;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to extract configuration for service {ServiceName}", serviceName);
            return null;
        }
    }

    /// <summary>
    /// Parse Windows command line to extract executable path and arguments
    /// </summary>
    internal (string executablePath, string arguments) ParseCommandLine(string commandLine)
    {
        commandLine = commandLine.Trim();
        
        // Handle quoted executable path
        if (commandLine.StartsWith('"'))
        {
            // With no closing quote this falls through to the space split, which keeps the leading
            // quote in the executable.
            var endQuote = commandLine.IndexOf('"', 1);
            // Example: "C:\My App\srv.exe" --config a.json gives executable C:\My App\srv.exe and
            // arguments --config a.json.
            if (endQuote > 0)
            {
                var executable = commandLine.Substring(1, endQuote - 1);
                var args = commandLine.Substring(endQuote + 1).Trim();
                return (executable, args);
            }
        }

        // Handle unquoted executable path
        var spaceIndex = commandLine.IndexOf(' ');
        // Unquoted paths split on the first space, so C:\Program Files\x.exe becomes executable
        // C:\Program and arguments Files\x.exe.
        if (spaceIndex > 0)
        {
            var executable = commandLine.Substring(0, spaceIndex);
            var args = commandLine.Substring(spaceIndex + 1).Trim();
            return (executable, args);
        }

        return (commandLine, "");
    }

    /// <summary>
    /// Extract configuration file path from command line arguments
    /// </summary>
    private string? ExtractConfigFilePath(string arguments)
    {
        foreach (var pattern in _configFilePatterns)
        {
            var match = Regex.Match(arguments, pattern, RegexOptions.IgnoreCase);
            if (match.Success && match.Groups.Count > 1)
            {
                return match.Groups[1].Value;
            }
        }
        return null;
    }

    /// <summary>
    /// Extract service-specific configuration details
    /// </summary>
    internal async Task ExtractServiceSpecificConfiguration(ServiceConfiguration config)
    {
        // Compared in lower case against the detected service names; other names get no
        // ServiceType or extra settings.
        switch (config.ServiceName.ToLower())
        {
            case "ravendb":
                await ExtractRavenDbConfiguration(config);
                break;
            case "draderexeclipseproserver":
                await ExtractEclipseServerConfiguration(config);
                break;
            case "draderexeclipseproagent":
                await ExtractEclipseAgentConfiguration(config);
                break;
        }
    }

    /// <summary>
    /// Extract RavenDB specific configuration
    /// </summary>
    private async Task ExtractRavenDbConfiguration(ServiceConfiguration config)
    {
        config.ServiceType = "RavenDB";

        // Parse RavenDB arguments
        var urlMatch = Regex.Match(config.Arguments ?? "", @"--ServerUrl\s+""?((?<="")[^""]+|[^""\s]+)""?", RegexOptions.IgnoreCase);
        if (urlMatch.Success)
        {
            config.ExtractedSettings["ServerUrl"] = urlMatch.Groups[1].Value;
            
            // Extract port from URL
            var portMatch = Regex.Match(urlMatch.Groups[1].Value, @":(\d+)");
            if (portMatch.Success)
            {
                config.Port = int.Parse(portMatch.Groups[1].Value);
            }
        }

        var dataDir = Regex.Match(config.Arguments ?? "", @"--DataDir\s+""?((?<="")[^""]+|[^""\s]+)""?", RegexOptions.IgnoreCase);
        if (dataDir.Success)
        {
            config.DataDirectory = dataDir.Groups[1].Value;
        }
        else
        {
            // Check environment variables for data directory
            if (config.EnvironmentVariables.TryGetValue("RAVEN_DataDir", out var envDataDir))
            {
                config.DataDirectory = envDataDir;
            }
        }

        // Try to read the config file if it exists
        if (!string.IsNullOrEmpty(config.ConfigFilePath) && File.Exists(config.ConfigFilePath))
        {
            try
            {
                // Contents are read only to confirm the file is readable; nothing is taken from
                // them.
                var settingsContent = await File.ReadAllTextAsync(config.ConfigFilePath);
                _logger.LogDebug("Found RavenDB config file at {Path}", config.ConfigFilePath);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to read RavenDB config file");
            }
        }
    }

    /// <summary>
    /// Extract Eclipse Server configuration
    /// </summary>
    private Task ExtractEclipseServerConfiguration(ServiceConfiguration config)
    {
        config.ServiceType = "Server";

        // Check for URL configuration in environment variables
        if (config.EnvironmentVariables.TryGetValue("ASPNETCORE_URLS", out var urls))
        {
            config.ExtractedSettings["Urls"] = urls;
            
            // Extract port from URLs
            var portMatch = Regex.Match(urls, @":(\d+)");
            if (portMatch.Success)
            {
                config.Port = int.Parse(portMatch.Groups[1].Value);
            }
        }

        // Look for appsettings.json in working directory
        var appSettingsPath = Path.Combine(config.WorkingDirectory, "appsettings.json");
        if (File.Exists(appSettingsPath))
        {
            // Overrides any path found in the command-line arguments.
            config.ConfigFilePath = appSettingsPath;
            _logger.LogDebug("Found Eclipse Server config at {Path}", appSettingsPath);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Extract Eclipse Agent configuration  
    /// </summary>
    private Task ExtractEclipseAgentConfiguration(ServiceConfiguration config)
    {
        config.ServiceType = "Agent";

        // Check for URL configuration in environment variables
        if (config.EnvironmentVariables.TryGetValue("ASPNETCORE_URLS", out var urls))
        {
            config.ExtractedSettings["Urls"] = urls;
            
            // Extract port from URLs
            var portMatch = Regex.Match(urls, @":(\d+)");
            if (portMatch.Success)
            {
                config.Port = int.Parse(portMatch.Groups[1].Value);
            }
        }

        // Look for appsettings.json in working directory
        var appSettingsPath = Path.Combine(config.WorkingDirectory, "appsettings.json");
        if (File.Exists(appSettingsPath))
        {
            config.ConfigFilePath = appSettingsPath;
            _logger.LogDebug("Found Eclipse Agent config at {Path}", appSettingsPath);
        }

        return Task.CompletedTask;
    }
}

/// <summary>
/// Represents an existing Eclipse Pro installation detected on the system
/// </summary>
public class ExistingProInstallation
{
    public bool HasProInstallation { get; set; }
    public List<DetectedService> Services { get; set; } = new();
}

/// <summary>
/// Represents a detected Windows service
/// </summary>
public class DetectedService
{
    public string Name { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public bool IsRunning { get; set; }
    public string StartType { get; set; } = string.Empty;
    public string? Path { get; set; }
}

/// <summary>
/// Detailed configuration extracted from an existing Windows service
/// </summary>
public class ServiceConfiguration
{
    public string ServiceName { get; set; } = string.Empty;
    public string ServiceType { get; set; } = string.Empty;
    public string ExecutablePath { get; set; } = string.Empty;
    public string? Arguments { get; set; }
    public string? FullCommandLine { get; set; }
    public string WorkingDirectory { get; set; } = string.Empty;
    public Dictionary<string, string> EnvironmentVariables { get; set; } = new();
    public string? ConfigFilePath { get; set; }
    public string? DataDirectory { get; set; }
    public int? Port { get; set; }
    public Dictionary<string, string> ExtractedSettings { get; set; } = new();
}
