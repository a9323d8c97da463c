using DRADEREX.Eclipse.Models.LogViewer;
using DRADEREX.Eclipse.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;

namespace DRADEREX.Eclipse.Hubs;

/// <summary>
/// SignalR hub through which the log viewer receives live log lines. A client subscribes to a
/// file of a log source, gets the seed (the end of the file) as the answer, then "LogLines" and
/// "LogRollover" messages as the file grows or rolls over. It serves the same files as the
/// log viewer API, with the same key.
/// </summary>
[Authorize(Policy = "SupervisorPolicy")]
public class LogViewerHub : Hub
{
    private readonly LogTailSessionManager _sessions;

    public LogViewerHub(LogTailSessionManager sessions)
    {
        _sessions = sessions;
    }

    /// <summary>
    /// Follows the file; null when the source or name is not one the log viewer serves.
    /// </summary>
    public Task<LogSeedMessage?> Subscribe(string sourceKey, string fileName) =>
        _sessions.SubscribeAsync(Context.ConnectionId, sourceKey, fileName);

    public Task Unsubscribe(string sourceKey, string fileName) =>
        _sessions.UnsubscribeAsync(Context.ConnectionId, sourceKey, fileName);

    public override Task OnDisconnectedAsync(Exception? exception) =>
        _sessions.UnsubscribeAllAsync(Context.ConnectionId);
}
