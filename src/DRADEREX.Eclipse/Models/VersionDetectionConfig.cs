namespace DRADEREX.Eclipse.Models;

/// <summary>
/// Where the installed version of a workload that the Supervisor does not host is read from.
/// </summary>
public enum VersionDetectionType
{
    File,
    Registry,
    Command,
    FileDate,
    Http
}

public class VersionDetectionConfig
{
    public VersionDetectionType Type { get; set; }
    public string? FilePath { get; set; }
    public string? RegistryKey { get; set; }
    public string? RegistryValue { get; set; }
    public string? Command { get; set; }
    public string? CommandArgs { get; set; }
    /// <summary>
    /// Regular expression whose first group (or whole match) is the version.
    /// </summary>
    public string? VersionPattern { get; set; }
}
