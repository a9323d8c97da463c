/*
 * A model name with its releases, each giving a release date, software version and notes in
 * Markdown.
 */
namespace DRADEREX.Eclipse.Models;

public class ReleaseNotesResponse
{
    public string Model { get; set; } = "";
    public List<ReleaseNoteEntry> Releases { get; set; } = new();
}

public class ReleaseNoteEntry
{
    public DateTime ReleaseDate { get; set; }
    public string SoftwareVersion { get; set; } = "";
    public string ReleaseNotesMarkdown { get; set; } = "";
}
