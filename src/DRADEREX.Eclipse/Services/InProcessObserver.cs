using DRADEREX.Eclipse.Models.LogViewer;

namespace DRADEREX.Eclipse.Services;

/// <summary>
/// Code in the Supervisor's process that follows a log tail beside the SignalR viewers: it gets
/// the same lines and rollovers, through <see cref="LogTailSessionManager.ObserveAsync"/>.
/// </summary>
public sealed class InProcessObserver
{
    public InProcessObserver(Func<LogLinesMessage, Task> onLines, Func<LogRolloverMessage, Task> onRollover)
    {
        OnLines = onLines;
        OnRollover = onRollover;
    }

    public Func<LogLinesMessage, Task> OnLines { get; }

    public Func<LogRolloverMessage, Task> OnRollover { get; }
}
