namespace DRADEREX.Eclipse.Models;

/// <summary>
/// Content of the signal file telling the Classic Supervisor that an update
/// package is ready to apply.
/// </summary>
public class ClassicUpdateSignal
{
    /// <summary>Full path to the update helper executable.</summary>
    public string HelperPath { get; set; } = "";

    /// <summary>Named Pipe the helper connects back on.</summary>
    public string PipeName { get; set; } = "draderex-eclipse-classic";

    /// <summary>Serializes to the signal file content ("helperPath=...\npipeName=...").</summary>
    public string ToFileContent() => $"helperPath={HelperPath}\npipeName={PipeName}\n";
}
