/*
 * Connects as a named-pipe client to the pipe named by its only argument, registers, then reads
 * one JSON message per line and answers update, retry, no-action, backup and restart commands with
 * status, intervention or result messages. The last update command is kept in pending so that a
 * retry can replay it. attemptsRemaining is shared by all updates and is never reset. The loop
 * ends when the read returns null because the other end closed the pipe.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.IO.Pipes;
using System.Text.Json;
using DRADEREX.Eclipse.ClassicUpdateHelper;
using DRADEREX.Eclipse.Models;

// The Classic update helper. The Classic Supervisor starts it with the pipe name from the
// Supervisor's signal file; it connects back, registers, carries out each command and exits when
// the Supervisor closes the pipe.
if (args.Length != 1)
{
    Console.Error.WriteLine("Usage: DRADEREX.Eclipse.ClassicUpdateHelper <pipe name>");
    // Exit code 2 marks wrong usage, distinct from the 0 returned after a normal end.
    return 2;
}

await using var pipe = new NamedPipeClientStream(".", args[0], PipeDirection.InOut, PipeOptions.Asynchronous);
// Waits up to 30 seconds; if no server is listening by then, ConnectAsync throws TimeoutException
// before anything is registered.
await pipe.ConnectAsync(30_000);
using var reader = new StreamReader(pipe);
// AutoFlush sends each line from SendAsync at once instead of leaving it in the buffer.
await using var writer = new StreamWriter(pipe) { AutoFlush = true };

// Interventions the Supervisor may answer with a retry before an update fails while Classic runs.
var attemptsRemaining = 3;
SupervisorUpdateCommand? pending = null;

await SendAsync(new HelperRegisterMessage());
while (await reader.ReadLineAsync() is { } line)
{
    // Unknown message types parse to null and are ignored.
    switch (PipeMessageParser.Parse(line))
    {
        case SupervisorUpdateCommand update:
            pending = update;
            await UpdateAsync(update);
            break;
        // A retry that arrives before any update command matches no case and is ignored.
        case SupervisorRetryCommand retry when pending != null:
            await SendAsync(new HelperStatusMessage { Phase = "Retrying", Message = $"Retrying the update ({retry.Action})" });
            await UpdateAsync(pending);
            break;
        case SupervisorNoActionCommand noAction:
            await SendAsync(new HelperResultMessage { Error = $"No action taken: {noAction.InstallPath} is unchanged" });
            break;
        case SupervisorBackupCommand backup:
            // The zip goes beside the install folder, not inside it; the trailing separator is
            // trimmed so C:\Classic\ gives C:\Classic-backup-<local timestamp>.zip.
            await RunAsync("Backup", backup.InstallPath, path => ZipFile.CreateFromDirectory(
                path, $"{Path.TrimEndingDirectorySeparator(path)}-backup-{DateTime.Now:yyyyMMdd-HHmmss}.zip"));
            break;
        case SupervisorRestartCommand restart:
            // The Process handle is disposed at once, so success means only that the start did not
            // throw.
            await RunAsync("Restart", restart.InstallPath, path => Process.Start(
                new ProcessStartInfo(Path.Combine(path, "xllink.exe")) { WorkingDirectory = path, UseShellExecute = true })?.Dispose());
            break;
    }
}

return 0;

// Applies the package over the install folder, unless Classic is running: then the user is asked
// to close it, until no attempts remain.
async Task UpdateAsync(SupervisorUpdateCommand update)
{
    await SendAsync(new HelperStatusMessage { Phase = "Checking", Message = "Checking that Eclipse Classic is closed" });
    var previousVersion = InstalledVersion(update.InstallPath);
    if (IsClassicRunning())
    {
        // After three interventions the counter is 0, and the next check that finds Classic
        // running fails the update.
        if (attemptsRemaining == 0)
        {
            await SendAsync(new HelperResultMessage { PreviousVersion = previousVersion, Error = "Eclipse Classic is still running" });
            return;
        }

        // The counter is sent before it is decremented, so successive messages carry 3, 2, 1.
        await SendAsync(new HelperInterventionMessage
        {
            Issue = "ClassicRunning",
            Message = "Eclipse Classic is running (xllink/xlcomm): close it, then retry",
            AttemptsRemaining = attemptsRemaining--
        });
        return;
    }

    try
    {
        await SendAsync(new HelperStatusMessage { Phase = "Applying", Message = $"Applying {update.Version} to {update.InstallPath}" });
        // Files of the same name are replaced and others are left in place; a failure part way can
        // leave a mix of versions.
        ZipFile.ExtractToDirectory(update.PackagePath, update.InstallPath, overwriteFiles: true);
        // NewVersion is read again from xllink.exe, so it reflects the extracted file rather than
        // update.Version.
        await SendAsync(new HelperResultMessage { Success = true, PreviousVersion = previousVersion, NewVersion = InstalledVersion(update.InstallPath) });
    }
    catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
    {
        await SendAsync(new HelperResultMessage { PreviousVersion = previousVersion, Error = ex.Message });
    }
}

async Task RunAsync(string phase, string installPath, Action<string> action)
{
    await SendAsync(new HelperStatusMessage { Phase = phase, Message = $"{phase} of {installPath}" });
    try
    {
        action(installPath);
        await SendAsync(new HelperResultMessage { Success = true });
    }
    catch (Exception ex)
    {
        await SendAsync(new HelperResultMessage { Error = ex.Message });
    }
}

Task SendAsync(object message) => writer.WriteLineAsync(JsonSerializer.Serialize(message));

// Classic's version is xllink.exe's file version.
static string? InstalledVersion(string installPath)
{
    var xllink = Path.Combine(installPath, "xllink.exe");
    // Null when xllink.exe is missing or its file version is empty or unparsable.
    return File.Exists(xllink) && Version.TryParse(FileVersionInfo.GetVersionInfo(xllink).FileVersion, out var version)
        ? version.ToString()
        : null;
}

static bool IsClassicRunning() => new[] { "xllink", "xlcomm" }.Any(name =>
{
    var processes = Process.GetProcessesByName(name);
    // Only the count is needed, so each Process is disposed at once.
    foreach (var process in processes) process.Dispose();
    return processes.Length > 0;
});
