// Stand-in for the DRADEREX vendor portal, for running the Supervisor where the real portal cannot
// be reached. It serves versions, builds, package files and release notes from the folder named by
// PORTAL_DATA_DIR (default: "data" under the working directory), stores the Supervisor's status
// reports and diagnostics packages there, checks emergency access codes against its list there,
// and refuses every licence call.
// Listens where --urls says, for example: dotnet run --project stubs/Portal -- --urls http://127.0.0.1:5090
//
// Data folder layout:
//   versions.json                                  ServiceVersions object served by GET /api/versions
//   packages/<name>/<name>.<version>.nupkg         builds served by GET /api/builds/<name>?channel=X
//   packages/<name>/channels.json                  optional { "<version>": "<channel>" }; default "production"
//   release-notes/<swModel>.json                   array of { releaseDate, softwareVersion, releaseNotesMarkdown }
//   reports/<time>-<supervisorId>.json             status reports received (POST /api/supervisor/status-report)
//   diagnostics/<fileName>                         diagnostics packages received (POST /api/supervisor/diagnostics)
//   emergency-codes.txt                            valid emergency access codes, one a line
using System.Security.Cryptography;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

var dataDir = Path.GetFullPath(
    Environment.GetEnvironmentVariable("PORTAL_DATA_DIR") is { Length: > 0 } configured
        ? configured
        : Path.Combine(Directory.GetCurrentDirectory(), "data"));
Directory.CreateDirectory(dataDir);
var packagesDir = Path.Combine(dataDir, "packages");
var releaseNotesDir = Path.Combine(dataDir, "release-notes");
app.Logger.LogInformation("Portal stand-in serving data from {DataDir}", dataDir);

var jsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);

// Current versions: the stored file as is, or an empty object.
app.MapGet("/api/versions", async () =>
{
    var path = Path.Combine(dataDir, "versions.json");
    var json = File.Exists(path) ? await File.ReadAllTextAsync(path) : "{}";
    return Results.Text(json, "application/json");
});

// Newest build of a package, optionally restricted to one channel.
app.MapGet("/api/builds/{packageName}", async (string packageName, string? channel, HttpRequest request) =>
{
    if (!IsSafeName(packageName))
        return Results.BadRequest(new { error = "Invalid package name" });

    var packageDir = Path.Combine(packagesDir, packageName);
    if (!Directory.Exists(packageDir))
        return Results.NotFound(new { error = $"No builds of {packageName}" });

    var channels = await ReadChannelsAsync(Path.Combine(packageDir, "channels.json"));
    var prefix = packageName + ".";
    const string suffix = ".nupkg";

    var newest = Directory.EnumerateFiles(packageDir, "*" + suffix)
        .Select(path => (Path: path, FileName: Path.GetFileName(path)))
        .Where(f => f.FileName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                    && f.FileName.Length > prefix.Length + suffix.Length)
        .Select(f => (f.Path, f.FileName, Version: f.FileName[prefix.Length..^suffix.Length]))
        .Where(f => ParseVersion(f.Version) != null)
        .Where(f => string.IsNullOrEmpty(channel)
                    || string.Equals(channels.GetValueOrDefault(f.Version, "production"), channel, StringComparison.OrdinalIgnoreCase))
        .OrderByDescending(f => f.Version, Comparer<string>.Create(CompareVersions))
        .FirstOrDefault();

    if (newest.Path == null)
        return Results.NotFound(new { error = $"No build of {packageName} on channel {channel ?? "(any)"}" });

    string sha256;
    await using (var stream = File.OpenRead(newest.Path))
        sha256 = Convert.ToHexStringLower(await SHA256.HashDataAsync(stream));

    var packageUrl = $"{request.Scheme}://{request.Host}{request.PathBase}/packages/" +
                     $"{Uri.EscapeDataString(packageName)}/{Uri.EscapeDataString(newest.FileName)}";

    return Results.Json(new
    {
        available = true,
        version = newest.Version,
        packageUrl,
        sha256,
        buildDate = File.GetLastWriteTimeUtc(newest.Path),
        releaseNotes = (string?)null
    }, jsonOptions);
});

// Package download.
app.MapGet("/packages/{packageName}/{fileName}", (string packageName, string fileName) =>
{
    if (!IsSafeName(packageName) || !IsSafeName(fileName))
        return Results.BadRequest(new { error = "Invalid package or file name" });

    var path = Path.GetFullPath(Path.Combine(packagesDir, packageName, fileName));
    if (!path.StartsWith(packagesDir + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(path))
        return Results.NotFound(new { error = $"No file {packageName}/{fileName}" });

    return Results.File(path, "application/octet-stream", fileName);
});

// Release notes newer than sinceVersion, newest first.
app.MapGet("/api/release-notes", async (string? swModel, string? sinceVersion) =>
{
    if (string.IsNullOrWhiteSpace(swModel) || !IsSafeName(swModel))
        return Results.BadRequest(new { error = "swModel is required and must be a plain name" });

    var path = Path.Combine(releaseNotesDir, swModel + ".json");
    var entries = new List<ReleaseNote>();
    if (File.Exists(path))
    {
        await using var stream = File.OpenRead(path);
        entries = await JsonSerializer.DeserializeAsync<List<ReleaseNote>>(stream, jsonOptions) ?? new();
    }

    var since = ParseVersion(sinceVersion) ?? new Version(0, 0, 0, 0);
    var releases = entries
        .Select(e => (Entry: e, Version: ParseVersion(e.SoftwareVersion)))
        .Where(e => e.Version != null && e.Version > since)
        .OrderByDescending(e => e.Version)
        .ThenByDescending(e => e.Entry.ReleaseDate)
        .Select(e => e.Entry)
        .ToList();

    return Results.Json(new { model = swModel, releases }, jsonOptions);
});

// Status reports, diagnostics uploads and emergency access codes.
app.MapPost("/api/supervisor/status-report", async (HttpRequest request) =>
{
    using var report = await JsonDocument.ParseAsync(request.Body);
    var supervisorId = report.RootElement.TryGetProperty("supervisorId", out var id) ? id.GetString() : null;
    var fileName = $"{DateTime.UtcNow:yyyyMMddTHHmmssfffffff}-{(IsSafeName(supervisorId ?? "") ? supervisorId : "unknown")}.json";
    Directory.CreateDirectory(Path.Combine(dataDir, "reports"));
    await File.WriteAllTextAsync(Path.Combine(dataDir, "reports", fileName), report.RootElement.GetRawText());
    return Results.Ok();
});

app.MapPost("/api/supervisor/diagnostics", async (string? fileName, HttpRequest request) =>
{
    if (string.IsNullOrWhiteSpace(fileName) || !IsSafeName(fileName))
        return Results.BadRequest(new { error = "fileName is required and must be a plain name" });

    Directory.CreateDirectory(Path.Combine(dataDir, "diagnostics"));
    await using var file = File.Create(Path.Combine(dataDir, "diagnostics", fileName));
    await request.Body.CopyToAsync(file);
    return Results.Ok();
});

app.MapPost("/api/emergency-access/validate", async (EmergencyCode request) =>
{
    var path = Path.Combine(dataDir, "emergency-codes.txt");
    var codes = File.Exists(path) ? await File.ReadAllLinesAsync(path) : [];
    var valid = !string.IsNullOrWhiteSpace(request.Code)
                && codes.Any(c => string.Equals(c.Trim(), request.Code.Trim(), StringComparison.OrdinalIgnoreCase));
    return Results.Json(valid
        ? new { success = true, error = (string?)null }
        : new { success = false, error = (string?)"Invalid or expired emergency access code" }, jsonOptions);
});

// Licence calls: always refused. The stand-in grants no licence.
app.MapPost("/api/license/validate", RefuseLicence);
app.MapGet("/api/license/workloads", RefuseLicence);
app.MapGet("/api/license/info", RefuseLicence);
app.Map("/api/license/{**rest}", RefuseLicence);

app.Run();

static IResult RefuseLicence() =>
    Results.Json(new { error = "Licence refused by the portal stand-in" }, statusCode: StatusCodes.Status403Forbidden);

// A single path segment: no separators, no "..", no characters invalid in file names.
static bool IsSafeName(string name) =>
    !string.IsNullOrWhiteSpace(name)
    && !name.Contains("..", StringComparison.Ordinal)
    && name.IndexOfAny(['/', '\\']) < 0
    && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;

// System.Version of the part before any "-suffix" (or "+metadata"), with missing parts as 0 so that
// "1.2" and "1.2.0" compare equal. Null when it does not parse.
static Version? ParseVersion(string? text)
{
    if (string.IsNullOrWhiteSpace(text))
        return null;

    var core = text.Trim();
    var cut = core.IndexOfAny(['-', '+']);
    if (cut >= 0)
        core = core[..cut];

    if (!Version.TryParse(core, out var v))
        return null;

    return new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
}

// Orders build versions: by numeric version, then a release above its pre-releases, then by suffix.
static int CompareVersions(string a, string b)
{
    var byNumber = Comparer<Version?>.Default.Compare(ParseVersion(a), ParseVersion(b));
    if (byNumber != 0)
        return byNumber;

    var suffixA = Suffix(a);
    var suffixB = Suffix(b);
    if (suffixA.Length == 0 && suffixB.Length == 0)
        return 0;
    if (suffixA.Length == 0)
        return 1;
    if (suffixB.Length == 0)
        return -1;
    return string.Compare(suffixA, suffixB, StringComparison.OrdinalIgnoreCase);

    static string Suffix(string version)
    {
        var withoutMetadata = version.Split('+')[0];
        var dash = withoutMetadata.IndexOf('-');
        return dash >= 0 ? withoutMetadata[(dash + 1)..] : string.Empty;
    }
}

// channels.json: { "<version>": "<channel>" }; missing or unreadable gives no entries.
async Task<Dictionary<string, string>> ReadChannelsAsync(string path)
{
    if (!File.Exists(path))
        return new(StringComparer.OrdinalIgnoreCase);

    try
    {
        await using var stream = File.OpenRead(path);
        var map = await JsonSerializer.DeserializeAsync<Dictionary<string, string>>(stream, jsonOptions);
        return new(map ?? new(), StringComparer.OrdinalIgnoreCase);
    }
    catch (JsonException ex)
    {
        app.Logger.LogWarning(ex, "Ignoring unreadable {ChannelsFile}", path);
        return new(StringComparer.OrdinalIgnoreCase);
    }
}

/// <summary>An emergency access code sent by the Supervisor.</summary>
internal sealed record EmergencyCode(string? Code);

/// <summary>A release-notes entry, shaped like the Supervisor's ReleaseNoteEntry.</summary>
internal sealed record ReleaseNote(DateTime ReleaseDate, string SoftwareVersion, string ReleaseNotesMarkdown);
