/*
 * Shapes log viewer data: sources with file counts, files with sizes and write times, a text
 * snapshot read at a byte offset, and messages that seed lines, append lines or report a file
 * rollover. Offsets come as long byte positions, in start and end or offset and next pairs.
 */
namespace DRADEREX.Eclipse.Models.LogViewer;

public class LogSource
{
	public string Key { get; set; } = "";
	public string DisplayName { get; set; } = "";
	public int FileCount { get; set; }
	public DateTime? LatestWriteUtc { get; set; }
}

public class LogFileInfo
{
	public string Name { get; set; } = "";
	public long SizeBytes { get; set; }
	public DateTime LastWriteUtc { get; set; }
}

public class LogSnapshot
{
	public string Text { get; set; } = "";
	public long Offset { get; set; }
	public long NextOffset { get; set; }
	public bool Eof { get; set; }
}

public class LogSeedMessage
{
	public string SourceKey { get; set; } = "";
	public string FileName { get; set; } = "";
	public long StartOffset { get; set; }
	public long EndOffset { get; set; }
	public IReadOnlyList<string> Lines { get; set; } = Array.Empty<string>();
}

public class LogLinesMessage
{
	public string SourceKey { get; set; } = "";
	public string FileName { get; set; } = "";
	public long StartOffset { get; set; }
	public long EndOffset { get; set; }
	public IReadOnlyList<string> Lines { get; set; } = Array.Empty<string>();
}

public class LogRolloverMessage
{
	public string SourceKey { get; set; } = "";
	public string OldFileName { get; set; } = "";
	public string NewFileName { get; set; } = "";
}
