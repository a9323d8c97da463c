/*
 * Follows one log file and pushes newly appended text, as complete lines, to a SignalR group and
 * to in-process observers. A caller first seeds with SeedAsync, which returns the file's last 32
 * KiB as lines and sets the read offset. After that, PumpAsync reads onward from that offset
 * whenever the watcher fires or the one-second timer ticks. Both methods take the same single-slot
 * semaphore, so the offset, the UTF-8 decoder state and the carried partial line change under one
 * holder at a time. A file shrinking below the offset is treated as a rollover, and reading
 * restarts from zero.
 */
using System.IO;
using System.Text;
using Microsoft.AspNetCore.SignalR;
using DRADEREX.Eclipse.Hubs;
using DRADEREX.Eclipse.Models.LogViewer;

namespace DRADEREX.Eclipse.Services;

/// <summary>
/// One per currently-watched (sourceKey, fileName). Reads new bytes on each FS event and on a
/// polling timer, and broadcasts them to the per-file SignalR group. Ref-counted so multiple
/// subscribers share a single tailer instance.
/// </summary>
internal sealed class LogTailSession : IAsyncDisposable
{
    /// <summary>
    /// Size of the tail returned on seeding: 32 KiB.
    /// </summary>
    private const int SeedBytes = 32 * 1024;
    /// <summary>
    /// Cap on a single pump's read; a larger backlog is drained over several pumps.
    /// </summary>
    private const int MaxBytesPerRead = 512 * 1024;

    private readonly string _fullPath;
    private readonly IHubContext<LogViewerHub> _hub;
    private readonly ILogger _logger;
    private readonly FileSystemWatcher _watcher;
    private readonly Timer _pollTimer;

    /// <summary>
    /// Byte position up to which the file has been read and decoded. SeedAsync sets it, and
    /// PumpAsync advances it or resets it to zero.
    /// </summary>
    private long _offset;
    private int _refCount;
    private volatile bool _disposed;
    private int _cleanedUp;

    public string SourceKey { get; }
    public string FileName { get; }
    /// <summary>
    /// Example: source "Supervisor" and file "supervisor.log" give
    /// "logs:supervisor:supervisor.log"; only the key is lower-cased.
    /// </summary>
    public string GroupName => "logs:" + SourceKey.ToLowerInvariant() + ":" + FileName;
    public bool Disposed => _disposed;
    public object SyncRoot { get; } = new();

    public LogTailSession(string sourceKey, string fileName, string fullPath, IHubContext<LogViewerHub> hub, ILogger logger)
    {
        SourceKey = sourceKey;
        FileName = fileName;
        _fullPath = fullPath;
        _hub = hub;
        _logger = logger;

        var dir = Path.GetDirectoryName(fullPath) ?? "";
        // Watches just this file name in its directory; Created and Renamed events catch a file
        // recreated under the same name.
        _watcher = new FileSystemWatcher(dir, fileName)
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
            IncludeSubdirectories = false
        };
        _watcher.Changed += OnFsEvent;
        _watcher.Created += OnFsEvent;
        _watcher.Renamed += OnFsRenamed;
        _watcher.Error += OnFsError;
        _watcher.EnableRaisingEvents = true;

        // Polls every second, after a one-second delay, as a fallback for missed watcher events.
        // Overlapping ticks are dropped by PumpAsync's non-blocking lock attempt.
        _pollTimer = new Timer(_ => _ = PumpAsync(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    /// <summary>
    /// Reference counting lets several subscribers share one session. Release reports true once the
    /// count reaches zero or below, which signals that the owner should dispose it.
    /// </summary>
    public void AddRef() => Interlocked.Increment(ref _refCount);

    /// <summary>Decrements and returns true if this was the last reference.</summary>
    public bool Release() => Interlocked.Decrement(ref _refCount) <= 0;

    /// <summary>
    /// Only sets the flag; the watcher, timer and semaphore stay alive until DisposeAsync runs.
    /// </summary>
    public void MarkDisposed() => _disposed = true;

    public async Task<LogSeedMessage> SeedAsync()
    {
        if (_disposed) return EmptySeed();
        var entered = false;
        try
        {
            try
            {
                // Waits for any running pump, so a seed and a pump never move the offset at the
                // same time. If the semaphore was already disposed, an empty seed is returned
                // instead.
                await _readLock.WaitAsync();
                entered = true;
            }
            catch (ObjectDisposedException)
            {
                return EmptySeed();
            }

            if (_disposed) return EmptySeed();

            if (!File.Exists(_fullPath))
            {
                return EmptySeed();
            }

            using var fs = OpenShared(_fullPath);
            var len = fs.Length;
            // Example: a 100,000-byte file gives a start of 67,232 and 32,768 bytes to read, while
            // a 10,000-byte file gives a start of 0 and is read whole.
            var start = Math.Max(0, len - SeedBytes);
            fs.Seek(start, SeekOrigin.Begin);

            var toRead = (int)(len - start);
            var buf = new byte[toRead];
            var read = await FillAsync(fs, buf);
            _offset = start + read;

            // The decoder is reset because seeding begins a fresh byte stream. Bytes of a
            // character cut at the start decode into the first line, which is dropped below
            // whenever start is above zero.
            _utf8Decoder.Reset();
            var text = DecodeChunk(buf, read);

            // If we started mid-file, drop the partial first line so the seed is clean.
            if (start > 0)
            {
                var firstNl = text.IndexOf('\n');
                if (firstNl >= 0)
                {
                    text = text[(firstNl + 1)..];
                }
                else
                {
                    text = "";
                }
            }

            // An unfinished last line is kept in _pendingPartialLine, so the next pump completes
            // it instead of sending half a line.
            var (lines, leftover) = SplitLines(text, carryPartial: true);
            _pendingPartialLine = leftover;

            return new LogSeedMessage
            {
                SourceKey = SourceKey,
                FileName = FileName,
                StartOffset = start,
                EndOffset = _offset,
                Lines = lines
            };
        }
        finally
        {
            if (entered)
            {
                try { _readLock.Release(); } catch (ObjectDisposedException) { }
            }
        }
    }

    private LogSeedMessage EmptySeed() => new()
    {
        SourceKey = SourceKey,
        FileName = FileName,
        StartOffset = 0,
        EndOffset = 0,
        Lines = Array.Empty<string>()
    };

    private void OnFsEvent(object sender, FileSystemEventArgs e)
    {
        if (_disposed) return;
        _ = PumpAsync();
    }

    private void OnFsRenamed(object sender, RenamedEventArgs e)
    {
        if (_disposed) return;
        _ = PumpAsync();
    }

    private void OnFsError(object sender, ErrorEventArgs e)
    {
        var ex = e.GetException();
        // InternalBufferOverflowException is benign: the watcher's buffer overflowed during a
        // burst of writes and the polling timer covers the gap, so it is logged at trace level.
        if (ex is InternalBufferOverflowException)
        {
            _logger.LogTrace(ex, "FileSystemWatcher buffer overflow for {File} (benign, polling covers it)", _fullPath);
        }
        else
        {
            _logger.LogWarning(ex, "FileSystemWatcher error for {File}", _fullPath);
        }

        // Toggling EnableRaisingEvents restarts the watcher after an error, and a pump follows
        // immediately to pick up anything written during the gap.
        try
        {
            _watcher.EnableRaisingEvents = false;
            _watcher.EnableRaisingEvents = true;
        }
        catch
        {
            // Watcher disposed or invalid; polling will cover.
        }

        _ = PumpAsync();
    }

    private async Task PumpAsync()
    {
        if (_disposed) return;
        var entered = false;
        try
        {
            // A zero timeout makes this a try-lock: when a seed or another pump holds the lock,
            // this call returns at once.
            entered = await _readLock.WaitAsync(0);
        }
        catch (ObjectDisposedException)
        {
            return;
        }
        if (!entered)
        {
            // Already pumping; the in-flight call will pick up any new bytes.
            return;
        }

        try
        {
            if (_disposed) return;
            FileStream fs;
            try
            {
                fs = OpenShared(_fullPath);
            }
            catch (FileNotFoundException)
            {
                return;
            }
            catch (DirectoryNotFoundException)
            {
                return;
            }
            catch (IOException ex)
            {
                _logger.LogDebug(ex, "Pump open retry for {File}", _fullPath);
                return;
            }

            using (fs)
            {
                var len = fs.Length;
                // A length below the read offset means the file was truncated or replaced.
                // Subscribers get a rollover carrying the same old and new name, and the offset,
                // partial line and decoder restart at zero so the new content is read from its
                // start.
                if (len < _offset)
                {
                    var rolloverMsg = new LogRolloverMessage
                    {
                        SourceKey = SourceKey,
                        OldFileName = FileName,
                        NewFileName = FileName
                    };
                    await _hub.Clients.Group(GroupName).SendAsync("LogRollover", rolloverMsg);
                    await NotifyObserversRolloverAsync(rolloverMsg);

                    _offset = 0;
                    _pendingPartialLine = "";
                    _utf8Decoder.Reset();
                }

                if (len <= _offset)
                {
                    return;
                }

                fs.Seek(_offset, SeekOrigin.Begin);
                // Example: with an offset of 0 and a length of 1,200,000, this pump reads 524,288
                // bytes and the rest comes on following pumps.
                var toRead = (int)Math.Min(len - _offset, MaxBytesPerRead);
                var buf = new byte[toRead];
                var read = await FillAsync(fs, buf);
                if (read <= 0) return;

                var chunk = DecodeChunk(buf, read);
                // The carried partial line is prefixed so that a line split across two reads is
                // sent whole.
                var combined = _pendingPartialLine + chunk;
                var (lines, leftover) = SplitLines(combined, carryPartial: true);
                _pendingPartialLine = leftover;
                _offset += read;

                // With no complete line, the offset still advances; the bytes wait in the partial
                // line until a newline arrives.
                if (lines.Count == 0) return;

                // StartOffset is computed after the offset has advanced, so subtracting read gives
                // the position where this read began.
                var linesMsg = new LogLinesMessage
                {
                    SourceKey = SourceKey,
                    FileName = FileName,
                    StartOffset = _offset - read,
                    EndOffset = _offset,
                    Lines = lines
                };

                // SignalR clients receive the lines before in-process observers are notified.
                await _hub.Clients.Group(GroupName).SendAsync("LogLines", linesMsg);
                await NotifyObserversLinesAsync(linesMsg);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Pump failed for {File}", _fullPath);
        }
        finally
        {
            try { _readLock.Release(); } catch (ObjectDisposedException) { }
        }
    }

    /// <summary>
    /// Observers are copied under SyncRoot and called outside the lock; a throwing observer is
    /// logged, and the remaining observers still run.
    /// </summary>
    private async Task NotifyObserversLinesAsync(LogLinesMessage msg)
    {
        InProcessObserver[] snapshot;
        lock (SyncRoot)
        {
            snapshot = _observers.ToArray();
        }
        foreach (var observer in snapshot)
        {
            try
            {
                await observer.OnLines(msg);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "In-process log observer threw on lines");
            }
        }
    }

    private async Task NotifyObserversRolloverAsync(LogRolloverMessage msg)
    {
        InProcessObserver[] snapshot;
        lock (SyncRoot)
        {
            snapshot = _observers.ToArray();
        }
        foreach (var observer in snapshot)
        {
            try
            {
                await observer.OnRollover(msg);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "In-process log observer threw on rollover");
            }
        }
    }

    /// <summary>
    /// Sharing ReadWrite and Delete lets the writing process keep appending to, renaming or
    /// deleting the file while it is open here.
    /// </summary>
    private static FileStream OpenShared(string path)
        => new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 64 * 1024, useAsync: true);

    /// <summary>
    /// ReadAsync may return fewer bytes than requested, so this loops until the buffer is full or
    /// end of file is reached; the returned count can be below the buffer length.
    /// </summary>
    private static async Task<int> FillAsync(FileStream fs, byte[] buf)
    {
        var total = 0;
        while (total < buf.Length)
        {
            var n = await fs.ReadAsync(buf.AsMemory(total, buf.Length - total));
            if (n == 0) break;
            total += n;
        }
        return total;
    }

    /// <summary>
    /// Guards _offset, _utf8Decoder and _pendingPartialLine between SeedAsync and PumpAsync.
    /// </summary>
    private readonly SemaphoreSlim _readLock = new(1, 1);
    private readonly Decoder _utf8Decoder = Encoding.UTF8.GetDecoder();
    private string _pendingPartialLine = "";
    private readonly List<InProcessObserver> _observers = [];

    public void AddObserver(InProcessObserver observer) => _observers.Add(observer);
    public void RemoveObserver(InProcessObserver observer) => _observers.Remove(observer);

    /// <summary>
    /// flush is false, so trailing bytes of an incomplete UTF-8 character stay in the decoder and
    /// join the next chunk. For example, the first two bytes of a three-byte character produce no
    /// char until the third byte arrives.
    /// </summary>
    private string DecodeChunk(byte[] buf, int count)
    {
        if (count <= 0) return "";
        var charCount = _utf8Decoder.GetCharCount(buf, 0, count, flush: false);
        var chars = new char[charCount];
        var written = _utf8Decoder.GetChars(buf, 0, count, chars, 0, flush: false);
        return new string(chars, 0, written);
    }

    /// <summary>
    /// Splits on '\n' and strips one '\r' before it. Example: "a\r\nb\nc" gives the lines "a" and
    /// "b"; with carryPartial, "c" is returned as leftover, and otherwise it is added as a third
    /// line.
    /// </summary>
    private static (List<string> Lines, string Leftover) SplitLines(string text, bool carryPartial)
    {
        var lines = new List<string>();
        if (string.IsNullOrEmpty(text))
        {
            return (lines, "");
        }

        var lineStart = 0;
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] == '\n')
            {
                var end = i;
                if (end > lineStart && text[end - 1] == '\r') end--;
                lines.Add(text[lineStart..end]);
                lineStart = i + 1;
            }
        }

        var leftover = carryPartial && lineStart < text.Length ? text[lineStart..] : "";
        if (!carryPartial && lineStart < text.Length)
        {
            lines.Add(text[lineStart..]);
        }

        return (lines, leftover);
    }

    /// <summary>
    /// Interlocked.Exchange lets only the first call clean up. Setting _disposed first makes event
    /// handlers and new pumps return early. Once the semaphore is disposed, later waits or releases
    /// throw ObjectDisposedException, which SeedAsync and PumpAsync catch.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _cleanedUp, 1) != 0) return ValueTask.CompletedTask;
        _disposed = true;
        try
        {
            _watcher.EnableRaisingEvents = false;
        }
        catch { }
        _watcher.Dispose();
        _pollTimer.Dispose();
        _readLock.Dispose();
        return ValueTask.CompletedTask;
    }
}
