using DRADEREX.Eclipse.Services;
using DRADEREX.Eclipse.Models.LogViewer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace DRADEREX.Eclipse.Controllers;

/// <summary>
/// Read-only log viewer. Serves supervisor/workload log files through a
/// curated <see cref="ILogSourceCatalog"/> allow-list so the browser can never reach an
/// arbitrary path. Polling-based.
/// </summary>
[ApiController]
[Route("api/logs")]
[Produces("application/json")]
[Authorize(Policy = "SupervisorPolicy")]
[ProducesResponseType(StatusCodes.Status401Unauthorized)]
public class LogViewerController : ControllerBase
{
    /// <summary>
    /// Hard ceiling on bytes returned per request regardless of the caller's maxBytes.
    /// </summary>
    private const int MaxBytesPerRead = 256 * 1024;

    private readonly ILogSourceCatalog _catalog;
    private readonly ILogger<LogViewerController> _logger;

    public LogViewerController(ILogSourceCatalog catalog, ILogger<LogViewerController> logger)
    {
        _catalog = catalog;
        _logger = logger;
    }

    /// <summary>
    /// Returns only the catalog's configured sources, so the client picks a key instead of building
    /// a path.
    /// </summary>
    [HttpGet("sources")]
    [ProducesResponseType(typeof(IReadOnlyList<LogSource>), StatusCodes.Status200OK)]
    public ActionResult<IReadOnlyList<LogSource>> GetSources() => Ok(_catalog.GetSources());

    [HttpGet("{sourceKey}/files")]
    [ProducesResponseType(typeof(IReadOnlyList<LogFileInfo>), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public ActionResult<IReadOnlyList<LogFileInfo>> GetFiles(string sourceKey)
    {
        // Unknown source keys give 404 before any file listing, so GetFiles is only reached for a
        // key the catalog resolves.
        if (_catalog.Resolve(sourceKey) is null) return NotFound();
        return Ok(_catalog.GetFiles(sourceKey));
    }

    /// <summary>
    /// Returns up to <paramref name="maxBytes"/> starting at <paramref name="fromOffset"/>.
    /// The response carries the offset actually read from, the text, an end-of-file flag
    /// and a NextOffset to continue tailing.
    /// </summary>
    [HttpGet("{sourceKey}/{fileName}")]
    [ProducesResponseType(typeof(LogSnapshot), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<ActionResult<LogSnapshot>> ReadSnapshot(
        string sourceKey,
        string fileName,
        [FromQuery] long fromOffset = 0,
        [FromQuery] int maxBytes = MaxBytesPerRead)
    {
        // Out-of-range query values are rejected rather than clamped, except that an oversized
        // maxBytes is capped below.
        if (fromOffset < 0) return BadRequest("fromOffset must be >= 0");
        if (maxBytes <= 0) return BadRequest("maxBytes must be > 0");
        // A caller asking for 10 MB gets 262144 bytes and keeps going from NextOffset.
        if (maxBytes > MaxBytesPerRead) maxBytes = MaxBytesPerRead;

        // Only names the catalog maps to a path are opened; anything else is 404, not 400, so the
        // reply does not reveal which files exist.
        if (!_catalog.TryResolveFilePath(sourceKey, fileName, out var fullPath))
            return NotFound();

        try
        {
            await using var fs = new FileStream(
                fullPath, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete, // tolerate active writers + rotation
                bufferSize: 64 * 1024, useAsync: true);

            // Length is taken once, so bytes appended during this read are left for the next poll.
            var len = fs.Length;
            if (fromOffset > len) fromOffset = len; // collapsed by rotation; client reseeds

            fs.Seek(fromOffset, SeekOrigin.Begin);
            // The cast is safe because the result is at most maxBytes, an int. Example: len 1000,
            // fromOffset 900, maxBytes 256 gives 100.
            var toRead = (int)Math.Min(len - fromOffset, maxBytes);
            var buf = new byte[toRead];
            var total = 0;
            // ReadAsync may return fewer bytes than asked, so keep reading until the buffer is
            // full or the stream ends early after truncation.
            while (total < toRead)
            {
                var c = await fs.ReadAsync(buf.AsMemory(total, toRead - total));
                if (c == 0) break;
                total += c;
            }

            // NextOffset counts bytes actually read, so a short read does not skip data.
            var next = fromOffset + total;
            // Text may end mid UTF-8 sequence at the chunk edge and then decode with a replacement
            // character.
            return Ok(new LogSnapshot
            {
                Offset = fromOffset,
                NextOffset = next,
                Eof = next >= len,
                Text = System.Text.Encoding.UTF8.GetString(buf, 0, total),
            });
        }
        catch (IOException ex)
        {
            // Transient race (file deleted/rotated mid-read) — do not treat as a hard error.
            _logger.LogWarning(ex, "Snapshot read failed for {Path}", fullPath);
            return StatusCode(StatusCodes.Status503ServiceUnavailable, "File temporarily unavailable");
        }
    }

    /// <summary>
    /// Streams the whole current file as text. One-click
    /// "Download" affordance for daily support logs from the viewer toolbar.
    /// </summary>
    [HttpGet("{sourceKey}/{fileName}/download")]
    [Produces("text/plain")]
    [ProducesResponseType(typeof(FileResult), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public IActionResult Download(string sourceKey, string fileName)
    {
        if (!_catalog.TryResolveFilePath(sourceKey, fileName, out var fullPath))
            return NotFound();

        try
        {
            // FileStream with shared read/write/delete so a log captured mid-write still streams.
            var stream = new FileStream(
                fullPath, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete,
                bufferSize: 64 * 1024, useAsync: true);
            // File takes ownership of the stream and disposes it after sending, so there is no
            // using here.
            return File(stream, "text/plain", fileName);
        }
        catch (IOException ex)
        {
            _logger.LogWarning(ex, "Download failed for {Path}", fullPath);
            return StatusCode(StatusCodes.Status503ServiceUnavailable);
        }
    }
}
