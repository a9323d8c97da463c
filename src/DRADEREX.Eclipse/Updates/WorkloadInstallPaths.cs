using System;
using System.IO;

namespace DRADEREX.Eclipse.Updates;

/// <summary>Resolves the on-disk install root of a workload from its configured path, which may point
/// at a specific executable (<c>…\RavenDB\Server\Raven.Server.exe</c>) as well as at the workload
/// directory itself. Re-appending the file name to an exe path yields a path that does not exist.
/// </summary>
public static class WorkloadInstallPaths
{
    public static string DeriveRavenInstallRoot(string? configuredPath)
    {
        if (string.IsNullOrEmpty(configuredPath))
        {
            // Empty or null configuration falls back to the default install folder.
            return @"C:\RavenDB";
        }

        // Trailing separators are trimmed so GetFileName sees the last segment, not an empty name.
        var path = configuredPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        if (PointsAtFile(path))
        {
            var fileDirectory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(fileDirectory))
            {
                path = fileDirectory;
            }
        }

        // A path ending in a Server folder is lifted one level, so both the exe path and its
        // Server folder resolve to the same root.
        if (Path.GetFileName(path).Equals("Server", StringComparison.OrdinalIgnoreCase))
        {
            var serverParent = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(serverParent))
            {
                path = serverParent;
            }
        }

        return path;
    }

    public static bool PointsAtFile(string path)
    {
        // Paths ending in .exe count as files even when absent on disk, so a not-yet-installed exe
        // still resolves to its folder.
        return File.Exists(path) || path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
    }
}
