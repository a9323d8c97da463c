// Stand-in for the NLog target of the Raygun error-reporting service. Instead of sending each
// error to Raygun, it appends it to a local file: the path in RAYGUN_REPORTS_FILE, or
// data/raygun-reports.log under the working directory.
using NLog.Targets;

namespace NLog.Raygun;

/// <summary>
/// NLog target that reports each log event it receives as an error, with its exception.
/// </summary>
[Target("RayGun")]
public class RaygunTarget : TargetWithLayout
{
    private readonly object _lock = new();

    /// <summary>
    /// The Raygun application's API key.
    /// </summary>
    public string ApiKey { get; set; } = "";

    protected override void Write(LogEventInfo logEvent)
    {
        var path = Path.GetFullPath(Environment.GetEnvironmentVariable("RAYGUN_REPORTS_FILE") is { Length: > 0 } configured
            ? configured
            : Path.Combine("data", "raygun-reports.log"));
        var report = RenderLogEvent(Layout, logEvent) + Environment.NewLine;
        lock (_lock)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.AppendAllText(path, report);
        }
    }
}
