// Stand-in for a RavenDB server, for running the Supervisor where RavenDB cannot be had. It answers
// the few requests the Supervisor makes (version, liveness, document patches, periodic backups) and
// the RavenDB.Client stand-in in ../Client sends, and keeps everything in the folder named by
// RAVEN_DATA_DIR (default: "data" under the working directory).
// Listens where --urls says, for example: dotnet run --project stubs/RavenDB/Server -- --urls http://127.0.0.1:58085
//
// Data folder layout:
//   databases/<db>/docs/<escaped lower-case id>.json   one document, with "@metadata" { "@id", "@change-vector", "@last-modified" }
//   databases/<db>/periodic-backups.json               { "NextTaskId": n, "Tasks": [ { "Configuration": {...}, "Status": {...} | null } ] }
//   license.json                                       the activated licence
// Databases exist as soon as something is written to them; reading an unknown one finds nothing.
//
// Endpoints:
//   GET  /build/version                                   { ProductVersion, BuildVersion, FullVersion }
//   GET  /setup/alive                                     204
//   GET  /license/status                                  { Id: the activated licence's Id | null }
//   POST /admin/license/activate                          body: licence JSON with an Id; activates it -> 204, 400 without an Id
//   PUT  /databases/{db}/docs?id=X                        body: JSON object; stores it -> 201 { Id, ChangeVector }
//   GET  /databases/{db}/docs?id=X                        the stored document (with @metadata), or 404
//   PATCH /databases/{db}/docs?id=X[&changeVector=CV]     body: { "Patch": { "Script": "this.A = 1; this.B = 'x';" } }
//                                                         -> { Status: Patched | NotModified }, 404 { Status: DocumentDoesNotExist },
//                                                            400 for a script other than `this.<Property> = <JSON literal>;` statements,
//                                                            409 when changeVector differs from the document's
//   POST /databases/{db}/admin/periodic-backup            body: PeriodicBackupConfiguration -> { RaftCommandIndex, TaskId }
//   POST /databases/{db}/admin/backup/database?isFullBackup=true&taskId=N
//                                                         writes the backup file now, then -> { ResponsibleNode, OperationId }
//   GET  /periodic-backup/status?name={db}&taskId=N       { Status: null | { TaskId, BackupType, LastFullBackup, LastIncrementalBackup,
//                                                           LastBackupFile, LastOperationId, Error: null | { Exception, At } } }, 404 unknown task
// Failures answer { Type, Message, Error }. Backups run only when started; the cron frequencies and the
// retention policy are stored but not acted on.
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = null);
var app = builder.Build();

var dataDir = Path.GetFullPath(
    Environment.GetEnvironmentVariable("RAVEN_DATA_DIR") is { Length: > 0 } configured
        ? configured
        : Path.Combine(Directory.GetCurrentDirectory(), "data"));
Directory.CreateDirectory(dataDir);
app.Logger.LogInformation("RavenDB stand-in keeping its data in {DataDir}", dataDir);

var store = new Store(dataDir);
var gate = new SemaphoreSlim(1, 1);
long operationIds = 0;

app.MapGet("/build/version", () =>
    Results.Json(new { ProductVersion = "6.0", BuildVersion = 60000, FullVersion = "6.0.0-standin" }));

app.MapMethods("/setup/alive", ["GET", "HEAD"], () => Results.NoContent());

var licensePath = Path.Combine(dataDir, "license.json");
app.MapGet("/license/status", () =>
    Results.Json(new { Id = File.Exists(licensePath) ? JsonNode.Parse(File.ReadAllText(licensePath))?["Id"]?.GetValue<string>() : null }));

app.MapPost("/admin/license/activate", async (HttpRequest request) =>
{
    JsonNode? license;
    try
    {
        license = await JsonNode.ParseAsync(request.Body);
    }
    catch (JsonException ex)
    {
        return Fail(400, "BadRequestException", $"The licence is not valid JSON: {ex.Message}");
    }

    // Only the presence of an Id is checked, and the JSON is stored as sent. RavenDB also verifies
    // a licence's signature before it activates the licence.
    if (license?["Id"] is not JsonValue)
        return Fail(400, "BadRequestException", "The licence has no Id");
    Store.WriteAtomically(licensePath, license.ToJsonString(Store.FileJson));
    app.Logger.LogInformation("Activated licence {Id}", license["Id"]);
    return Results.NoContent();
});

// Store a document (replacing any document with that id).
app.MapPut("/databases/{db}/docs", async (string db, string? id, HttpRequest request) =>
{
    if (CheckDocRequest(db, id) is { } bad)
        return bad;

    JsonNode? body;
    try
    {
        body = await JsonNode.ParseAsync(request.Body);
    }
    catch (JsonException ex)
    {
        return Fail(400, "BadRequestException", $"The document is not valid JSON: {ex.Message}");
    }

    if (body is not JsonObject document)
        return Fail(400, "BadRequestException", "A document must be a JSON object");

    await gate.WaitAsync();
    try
    {
        // No If-Match header is read, so a PUT always replaces the document. RavenDB answers 409
        // when the given change vector differs from the stored one.
        var changeVector = store.SaveDocument(db, id!, document);
        app.Logger.LogInformation("Stored document {Id} in {Database}", id, db);
        return Results.Json(new { Id = id, ChangeVector = changeVector }, statusCode: 201);
    }
    finally
    {
        gate.Release();
    }
});

// Read a document as stored.
app.MapGet("/databases/{db}/docs", async (string db, string? id) =>
{
    if (CheckDocRequest(db, id) is { } bad)
        return bad;

    await gate.WaitAsync();
    try
    {
        // The stored JSON is returned bare, with its @metadata. RavenDB wraps loaded documents in
        // a Results array alongside Includes.
        return store.LoadDocument(db, id!) is { } document
            ? Results.Text(document.ToJsonString(), "application/json")
            : Fail(404, "DocumentDoesNotExistException", $"Document '{id}' does not exist in database '{db}'");
    }
    finally
    {
        gate.Release();
    }
});

// Patch a document with a script of `this.<Property> = <JSON literal>;` statements.
app.MapMethods("/databases/{db}/docs", ["PATCH"], async (string db, string? id, string? changeVector, HttpRequest request) =>
{
    if (CheckDocRequest(db, id) is { } bad)
        return bad;

    string? script;
    try
    {
        script = (await JsonNode.ParseAsync(request.Body))?["Patch"]?["Script"]?.GetValue<string>();
    }
    catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
    {
        return Fail(400, "BadRequestException", $"The patch request is not valid: {ex.Message}");
    }

    if (string.IsNullOrWhiteSpace(script))
        return Fail(400, "BadRequestException", "The patch request has no Patch.Script");

    List<(string Property, JsonNode? Value)> assignments;
    try
    {
        assignments = PatchScript.Parse(script);
    }
    catch (FormatException ex)
    {
        return Fail(400, "JavaScriptParseException",
            $"The RavenDB stand-in only runs scripts made of `this.<Property> = <JSON literal>;` statements: {ex.Message}");
    }

    await gate.WaitAsync();
    try
    {
        var document = store.LoadDocument(db, id!);
        if (document is null)
            return Results.Json(new { Status = "DocumentDoesNotExist" }, statusCode: 404);

        var currentChangeVector = document["@metadata"]?["@change-vector"]?.GetValue<string>();
        if (changeVector is not null && changeVector != currentChangeVector)
        {
            return Fail(409, "ConcurrencyException",
                $"Document {id} has change vector {currentChangeVector}, but the patch expected {changeVector}");
        }

        var before = document.DeepClone();
        foreach (var (property, value) in assignments)
            document[property] = value?.DeepClone();

        if (JsonNode.DeepEquals(before, document))
            return Results.Json(new { Status = "NotModified", ChangeVector = currentChangeVector });

        var newChangeVector = store.SaveDocument(db, id!, document);
        app.Logger.LogInformation("Patched document {Id} in {Database}", id, db);
        return Results.Json(new { Status = "Patched", ChangeVector = newChangeVector });
    }
    finally
    {
        gate.Release();
    }
});

// Create (TaskId 0 or unknown: a new id is assigned) or replace a periodic backup task.
app.MapPost("/databases/{db}/admin/periodic-backup", async (string db, HttpRequest request) =>
{
    if (!Store.IsValidDatabaseName(db))
        return Fail(400, "BadRequestException", $"'{db}' is not a valid database name");

    JsonObject? configuration;
    try
    {
        configuration = await JsonNode.ParseAsync(request.Body) as JsonObject;
    }
    catch (JsonException ex)
    {
        return Fail(400, "BadRequestException", $"The backup configuration is not valid JSON: {ex.Message}");
    }

    if (configuration is null)
        return Fail(400, "BadRequestException", "The backup configuration must be a JSON object");

    long requestedId;
    string? name, fullFrequency, incrementalFrequency;
    try
    {
        requestedId = configuration["TaskId"]?.GetValue<long>() ?? 0;
        name = configuration["Name"]?.GetValue<string>();
        fullFrequency = configuration["FullBackupFrequency"]?.GetValue<string>();
        incrementalFrequency = configuration["IncrementalBackupFrequency"]?.GetValue<string>();
        configuration["BackupType"] = BackupTypeOf(configuration);
        _ = configuration["LocalSettings"]?["FolderPath"]?.GetValue<string>();
    }
    catch (Exception ex) when (ex is InvalidOperationException or FormatException)
    {
        return Fail(400, "BadRequestException", $"The backup configuration is not valid: {ex.Message}");
    }

    if (string.IsNullOrWhiteSpace(fullFrequency) && string.IsNullOrWhiteSpace(incrementalFrequency))
        return Fail(400, "BadRequestException", "The backup configuration needs a FullBackupFrequency or an IncrementalBackupFrequency");

    await gate.WaitAsync();
    try
    {
        var tasks = store.LoadTasks(db);
        var list = (JsonArray)tasks["Tasks"]!;
        var existing = Store.FindTask(tasks, requestedId);
        var taskId = existing is null ? tasks["NextTaskId"]!.GetValue<long>() : requestedId;

        if (string.IsNullOrWhiteSpace(name))
            name = $"Backup #{taskId}";
        configuration["Name"] = name;

        var clash = list.OfType<JsonObject>().FirstOrDefault(task =>
            task["Configuration"]?["TaskId"]?.GetValue<long>() != taskId &&
            string.Equals(task["Configuration"]?["Name"]?.GetValue<string>(), name, StringComparison.OrdinalIgnoreCase));
        if (clash is not null)
        {
            return Fail(400, "InvalidOperationException",
                $"Can't use task name '{name}', there is already a Periodic Backup task with that name");
        }

        configuration["TaskId"] = taskId;
        if (existing is null)
        {
            tasks["NextTaskId"] = taskId + 1;
            list.Add(new JsonObject { ["Configuration"] = configuration, ["Status"] = null });
        }
        else
        {
            existing["Configuration"] = configuration;
        }

        store.SaveTasks(db, tasks);
        app.Logger.LogInformation("{Action} periodic backup task {TaskId} ({Name}) in {Database}",
            existing is null ? "Created" : "Updated", taskId, name, db);
        // RaftCommandIndex repeats the task id rather than giving a cluster command index. It
        // therefore starts at 1 and comes back unchanged for an updated task.
        return Results.Json(new { RaftCommandIndex = taskId, TaskId = taskId });
    }
    finally
    {
        gate.Release();
    }
});

// Run a backup of the task now: the file is written before the answer. A failure is recorded in the
// task's status (Error), as RavenDB does for a backup that fails after it started.
app.MapPost("/databases/{db}/admin/backup/database", async (string db, long taskId, bool? isFullBackup) =>
{
    if (!Store.IsValidDatabaseName(db))
        return Fail(400, "BadRequestException", $"'{db}' is not a valid database name");

    await gate.WaitAsync();
    try
    {
        var tasks = store.LoadTasks(db);
        if (Store.FindTask(tasks, taskId) is not { } task)
            return Fail(404, "InvalidOperationException", $"Backup task id: {taskId} doesn't exist in database '{db}'");

        var operationId = Interlocked.Increment(ref operationIds);
        var configuration = (JsonObject)task["Configuration"]!;
        var status = task["Status"] as JsonObject ?? new JsonObject();
        var now = DateTime.UtcNow;
        var lastFull = status["LastFullBackup"]?.GetValue<DateTime>();
        var lastIncremental = status["LastIncrementalBackup"]?.GetValue<DateTime>();
        // As in RavenDB, an incremental backup with no full backup before it is a full one.
        var full = isFullBackup != false || lastFull is null;
        var snapshot = BackupTypeOf(configuration) == "Snapshot";

        status["TaskId"] = taskId;
        status["BackupType"] = snapshot ? "Snapshot" : "Backup";
        status["LastOperationId"] = operationId;
        try
        {
            var folder = configuration["LocalSettings"]?["FolderPath"]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace(folder))
                throw new InvalidOperationException("The backup task has no LocalSettings.FolderPath to write to");

            folder = Path.GetFullPath(folder, dataDir);
            Directory.CreateDirectory(folder);

            // Incremental backups choose documents by their @last-modified time, not by etag as
            // RavenDB does. A document whose time cannot be read is always included, and deletions
            // are not carried.
            var since = full ? (DateTime?)null : new[] { lastFull, lastIncremental }.Max();
            var documents = store.AllDocuments(db)
                .Where(document => since is null || LastModified(document) is not { } modified || modified > since)
                .ToList();

            var extension = full ? (snapshot ? "ravendb-snapshot" : "ravendb-full-backup") : "ravendb-incremental-backup";
            var stamp = DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture);
            var path = Path.Combine(folder, $"{stamp}.{db}.{extension}");
            for (var n = 2; File.Exists(path); n++)
                path = Path.Combine(folder, $"{stamp}-{n}.{db}.{extension}");

            // The file holds the documents and their metadata as plain indented JSON. RavenDB
            // writes compressed exports, or for a snapshot an archive of its storage files, and
            // its restore expects those formats.
            var backup = new JsonObject
            {
                ["Database"] = db,
                ["TaskId"] = taskId,
                ["BackupKind"] = full ? (snapshot ? "Snapshot" : "Full") : "Incremental",
                ["CreatedAt"] = now,
                ["Documents"] = new JsonArray(documents.Select(document => (JsonNode)document).ToArray()),
            };
            Store.WriteAtomically(path, backup.ToJsonString(Store.FileJson));

            status[full ? "LastFullBackup" : "LastIncrementalBackup"] = now;
            status["LastBackupFile"] = path;
            status["Error"] = null;
            app.Logger.LogInformation("Backup of {Database} (task {TaskId}) written to {Path}", db, taskId, path);
        }
        catch (Exception ex)
        {
            status["Error"] = new JsonObject { ["Exception"] = ex.Message, ["At"] = now };
            app.Logger.LogWarning(ex, "Backup of {Database} (task {TaskId}) failed", db, taskId);
        }

        task["Status"] = status;
        store.SaveTasks(db, tasks);
        // ResponsibleNode is always "A". The backup has already finished, or its failure has been
        // recorded, by the time this answer is sent.
        return Results.Json(new { ResponsibleNode = "A", OperationId = operationId });
    }
    finally
    {
        gate.Release();
    }
});

// The task's recorded status; Status is null while the task never ran.
app.MapGet("/periodic-backup/status", async (string? name, long? taskId) =>
{
    if (name is null || !Store.IsValidDatabaseName(name))
        return Fail(400, "BadRequestException", "Query string 'name' must be a valid database name");
    if (taskId is null)
        return Fail(400, "BadRequestException", "Query string 'taskId' is required");

    await gate.WaitAsync();
    try
    {
        return Store.FindTask(store.LoadTasks(name), taskId.Value) is { } task
            ? Results.Text(new JsonObject { ["Status"] = task["Status"]?.DeepClone() }.ToJsonString(), "application/json")
            : Fail(404, "InvalidOperationException", $"Backup task id: {taskId} doesn't exist in database '{name}'");
    }
    finally
    {
        gate.Release();
    }
});

app.Run();

static IResult Fail(int statusCode, string type, string message) =>
    Results.Json(new { Type = type, Message = message, Error = message }, statusCode: statusCode);

static IResult? CheckDocRequest(string db, string? id)
{
    if (!Store.IsValidDatabaseName(db))
        return Fail(400, "BadRequestException", $"'{db}' is not a valid database name");
    if (string.IsNullOrWhiteSpace(id))
        return Fail(400, "BadRequestException", "Query string 'id' is required");
    return null;
}

// "Backup" or "Snapshot", from the enum's name or number.
static string BackupTypeOf(JsonObject configuration) => configuration["BackupType"] switch
{
    null => "Backup",
    JsonValue value when value.TryGetValue<string>(out var text) && text.Equals("Backup", StringComparison.OrdinalIgnoreCase) => "Backup",
    JsonValue value when value.TryGetValue<string>(out var text) && text.Equals("Snapshot", StringComparison.OrdinalIgnoreCase) => "Snapshot",
    JsonValue value when value.TryGetValue<int>(out var number) && number is 0 => "Backup",
    JsonValue value when value.TryGetValue<int>(out var number) && number is 1 => "Snapshot",
    var other => throw new FormatException($"Unknown BackupType {other.ToJsonString()}"),
};

static DateTime? LastModified(JsonObject document) =>
    document["@metadata"]?["@last-modified"] is JsonValue value && value.TryGetValue<string>(out var text) &&
    DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var modified)
        ? modified.ToUniversalTime()
        : null;

/// <summary>Documents and backup tasks as files under the data folder. Callers hold the gate.</summary>
sealed class Store(string dataDir)
{
    public static readonly JsonSerializerOptions FileJson = new() { WriteIndented = true };

    private static readonly Regex DatabaseName = new("^[A-Za-z0-9_-][A-Za-z0-9_.-]{0,127}$");

    public static bool IsValidDatabaseName(string name) => DatabaseName.IsMatch(name);

    private string DatabaseDir(string db) => Path.Combine(dataDir, "databases", db);

    private string DocsDir(string db) => Path.Combine(DatabaseDir(db), "docs");

    // Document ids are case-insensitive, as in RavenDB.
    private string DocPath(string db, string id) =>
        Path.Combine(DocsDir(db), Uri.EscapeDataString(id.ToLowerInvariant()) + ".json");

    private string TasksPath(string db) => Path.Combine(DatabaseDir(db), "periodic-backups.json");

    public JsonObject? LoadDocument(string db, string id)
    {
        var path = DocPath(db, id);
        return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject : null;
    }

    /// <summary>Writes the document with fresh @metadata and returns its new change vector.</summary>
    public string SaveDocument(string db, string id, JsonObject document)
    {
        // The change vector is built from the UTC clock's ticks plus a fixed suffix, not from an
        // etag and a database id as RavenDB's are.
        var changeVector = $"A:{DateTime.UtcNow.Ticks}-standin";
        var metadata = document["@metadata"] as JsonObject ?? new JsonObject();
        metadata["@id"] = id;
        metadata["@change-vector"] = changeVector;
        metadata["@last-modified"] = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
        document["@metadata"] = metadata;

        Directory.CreateDirectory(DocsDir(db));
        WriteAtomically(DocPath(db, id), document.ToJsonString(FileJson));
        return changeVector;
    }

    public IEnumerable<JsonObject> AllDocuments(string db) =>
        Directory.Exists(DocsDir(db))
            ? Directory.EnumerateFiles(DocsDir(db), "*.json")
                .Order(StringComparer.Ordinal)
                .Select(path => JsonNode.Parse(File.ReadAllText(path)))
                .OfType<JsonObject>()
            : [];

    public JsonObject LoadTasks(string db)
    {
        var path = TasksPath(db);
        var tasks = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject : null;
        tasks ??= new JsonObject();
        tasks["NextTaskId"] ??= 1L;
        tasks["Tasks"] ??= new JsonArray();
        return tasks;
    }

    public void SaveTasks(string db, JsonObject tasks)
    {
        Directory.CreateDirectory(DatabaseDir(db));
        WriteAtomically(TasksPath(db), tasks.ToJsonString(FileJson));
    }

    public static JsonObject? FindTask(JsonObject tasks, long taskId) =>
        taskId <= 0
            ? null
            : ((JsonArray)tasks["Tasks"]!).OfType<JsonObject>()
                .FirstOrDefault(task => task["Configuration"]?["TaskId"]?.GetValue<long>() == taskId);

    public static void WriteAtomically(string path, string content)
    {
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, content, new UTF8Encoding(false));
        File.Move(temporary, path, overwrite: true);
    }
}

/// <summary>
/// The patch scripts the stand-in runs: statements `this.&lt;Property&gt; = &lt;literal&gt;;` where the
/// literal is true, false, null, a number, or a string in double or single quotes.
/// </summary>
static class PatchScript
{
    private static readonly Regex Statement = new(
        @"\Gthis\s*\.\s*(?<property>[A-Za-z_$][A-Za-z0-9_$]*)\s*=\s*" +
        @"(?<literal>true|false|null|-?(?:0|[1-9][0-9]*)(?:\.[0-9]+)?(?:[eE][+-]?[0-9]+)?|""(?:[^""\\\r\n]|\\.)*""|'(?:[^'\\\r\n]|\\.)*')" +
        @"\s*(?:;|$)",
        RegexOptions.CultureInvariant);

    public static List<(string Property, JsonNode? Value)> Parse(string script)
    {
        var assignments = new List<(string, JsonNode?)>();
        var position = SkipSpaceAndSemicolons(script, 0);
        while (position < script.Length)
        {
            var match = Statement.Match(script, position);
            if (!match.Success)
                throw new FormatException($"cannot run the script from \"{Excerpt(script, position)}\"");

            var literal = match.Groups["literal"].Value;
            JsonNode? value;
            try
            {
                value = JsonNode.Parse(literal.StartsWith('\'') ? SingleToDoubleQuoted(literal) : literal);
            }
            catch (JsonException ex)
            {
                throw new FormatException($"cannot read the literal {literal}: {ex.Message}");
            }

            assignments.Add((match.Groups["property"].Value, value));
            position = SkipSpaceAndSemicolons(script, match.Index + match.Length);
        }

        if (assignments.Count == 0)
            throw new FormatException("the script has no statements");
        return assignments;
    }

    private static int SkipSpaceAndSemicolons(string script, int position)
    {
        while (position < script.Length && (char.IsWhiteSpace(script[position]) || script[position] == ';'))
            position++;
        return position;
    }

    private static string Excerpt(string script, int position)
    {
        var rest = script[position..];
        return rest.Length > 40 ? rest[..40] + "..." : rest;
    }

    // 'it\'s "x"' -> "it's \"x\"" (other escapes are kept for the JSON reader).
    private static string SingleToDoubleQuoted(string literal)
    {
        var builder = new StringBuilder("\"");
        for (var i = 1; i < literal.Length - 1; i++)
        {
            var c = literal[i];
            if (c == '\\')
            {
                var next = literal[++i];
                builder.Append(next == '\'' ? "'" : "\\" + next);
            }
            else if (c == '"')
            {
                builder.Append("\\\"");
            }
            else
            {
                builder.Append(c);
            }
        }

        return builder.Append('"').ToString();
    }
}
