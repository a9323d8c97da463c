using DRADEREX.Eclipse.Hubs;
using DRADEREX.Eclipse.Models.LogViewer;
using Microsoft.AspNetCore.SignalR;

namespace DRADEREX.Eclipse.Services;

/// <summary>
/// Shares one <see cref="LogTailSession"/> per followed log file between its followers: SignalR
/// connections of <see cref="LogViewerHub"/> and in-process observers. Each follower holds one
/// reference; the session ends with its last follower. Only files that the
/// <see cref="ILogSourceCatalog"/> resolves are followed.
/// </summary>
public class LogTailSessionManager
{
    private readonly ILogSourceCatalog _catalog;
    private readonly IHubContext<LogViewerHub> _hub;
    private readonly ILogger<LogTailSessionManager> _logger;
    private readonly object _lock = new();
    // By source key (in any case) and file name, as the session's group is named.
    private readonly Dictionary<string, LogTailSession> _sessions = new();
    private readonly Dictionary<string, HashSet<string>> _keysByConnection = new();

    public LogTailSessionManager(ILogSourceCatalog catalog, IHubContext<LogViewerHub> hub, ILogger<LogTailSessionManager> logger)
    {
        _catalog = catalog;
        _hub = hub;
        _logger = logger;
    }

    /// <summary>
    /// Adds the connection to the file's group and returns the seed (again when it already
    /// follows the file); null when the catalog does not resolve the file.
    /// </summary>
    public async Task<LogSeedMessage?> SubscribeAsync(string connectionId, string sourceKey, string fileName)
    {
        if (!_catalog.TryResolveFilePath(sourceKey, fileName, out var fullPath)) return null;
        var key = KeyOf(sourceKey, fileName);
        LogTailSession session;
        lock (_lock)
        {
            if (!_keysByConnection.TryGetValue(connectionId, out var keys)) _keysByConnection[connectionId] = keys = new();
            session = keys.Add(key) ? Acquire(key, sourceKey, fileName, fullPath) : _sessions[key];
        }

        await _hub.Groups.AddToGroupAsync(connectionId, session.GroupName);
        return await session.SeedAsync();
    }

    /// <summary>
    /// Takes the connection out of the file's group and drops its reference.
    /// </summary>
    public async Task UnsubscribeAsync(string connectionId, string sourceKey, string fileName)
    {
        var key = KeyOf(sourceKey, fileName);
        lock (_lock)
        {
            if (!_keysByConnection.TryGetValue(connectionId, out var keys) || !keys.Remove(key)) return;
        }

        await ReleaseAsync(key, connectionId);
    }

    /// <summary>
    /// Drops every reference of a connection that has gone.
    /// </summary>
    public async Task UnsubscribeAllAsync(string connectionId)
    {
        HashSet<string>? keys;
        lock (_lock)
        {
            _keysByConnection.Remove(connectionId, out keys);
        }

        foreach (var key in keys ?? [])
        {
            await ReleaseAsync(key, connectionId);
        }
    }

    /// <summary>
    /// Lets code in the process follow a file: returns the seed, then hands the observer each
    /// batch of new lines and each rollover until <see cref="StopObservingAsync"/>. Null when the
    /// catalog does not resolve the file.
    /// </summary>
    public async Task<LogSeedMessage?> ObserveAsync(string sourceKey, string fileName, InProcessObserver observer)
    {
        if (!_catalog.TryResolveFilePath(sourceKey, fileName, out var fullPath)) return null;
        LogTailSession session;
        lock (_lock)
        {
            session = Acquire(KeyOf(sourceKey, fileName), sourceKey, fileName, fullPath);
            lock (session.SyncRoot)
            {
                session.AddObserver(observer);
            }
        }

        return await session.SeedAsync();
    }

    public async Task StopObservingAsync(string sourceKey, string fileName, InProcessObserver observer)
    {
        var key = KeyOf(sourceKey, fileName);
        lock (_lock)
        {
            if (!_sessions.TryGetValue(key, out var session)) return;
            lock (session.SyncRoot)
            {
                session.RemoveObserver(observer);
            }
        }

        await ReleaseAsync(key, null);
    }

    /// <summary>
    /// The file's session with one more reference, started when there is none; under the lock.
    /// </summary>
    private LogTailSession Acquire(string key, string sourceKey, string fileName, string fullPath)
    {
        if (!_sessions.TryGetValue(key, out var session) || session.Disposed)
        {
            session = new LogTailSession(sourceKey, fileName, fullPath, _hub, _logger);
            _sessions[key] = session;
            _logger.LogDebug("Started tailing {File}", fullPath);
        }

        session.AddRef();
        return session;
    }

    private static string KeyOf(string sourceKey, string fileName) => sourceKey.ToLowerInvariant() + ":" + fileName;

    private async Task ReleaseAsync(string key, string? connectionId)
    {
        LogTailSession? ended = null;
        LogTailSession? session;
        lock (_lock)
        {
            if (!_sessions.TryGetValue(key, out session)) return;
            if (session.Release())
            {
                _sessions.Remove(key);
                session.MarkDisposed();
                ended = session;
            }
        }

        if (connectionId != null) await _hub.Groups.RemoveFromGroupAsync(connectionId, session.GroupName);
        if (ended != null)
        {
            await ended.DisposeAsync();
            _logger.LogDebug("Stopped tailing {Key}", key);
        }
    }
}
