using DRADEREX.Eclipse.Models.LogViewer;

namespace DRADEREX.Eclipse.Services;

/// <summary>
/// The allow-list of log folders the log viewer may read; only names it resolves are ever opened.
/// </summary>
public interface ILogSourceCatalog
{
    IReadOnlyList<LogSource> GetSources();

    LogSourceDefinition? Resolve(string sourceKey);

    IReadOnlyList<LogFileInfo> GetFiles(string sourceKey);

    bool TryResolveFilePath(string sourceKey, string fileName, out string fullPath);
}

/// <summary>
/// One log source: its key, the folder it reads and the file name patterns it may serve.
/// </summary>
public record LogSourceDefinition(string Key, string DisplayName, string Directory, string[] Patterns);
