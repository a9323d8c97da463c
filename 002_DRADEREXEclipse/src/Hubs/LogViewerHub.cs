using Microsoft.AspNetCore.SignalR;

namespace DRADEREX.Eclipse.Hubs;

/// <summary>
/// SignalR hub through which the log viewer receives live log lines.
/// </summary>
public class LogViewerHub : Hub
{
}
