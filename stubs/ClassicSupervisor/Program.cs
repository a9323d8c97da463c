// Stand-in for the Classic side's supervisor program, which starts the Classic update helper when
// the DRADEREX Eclipse Supervisor signals that an update is ready. It watches the Eclipse Classic
// folder (the first argument, else the EclipseDirectory of the Agent's AgentConfig.json) for the
// signal file "classic-update.signal", and starts the helper that the file names with the pipe
// name that it names; nothing more.
// Run: dotnet stubs/ClassicSupervisor/bin/Debug/net10.0/ClassicSupervisor.dll [classic folder]
using System.Diagnostics;
using System.Text.Json;

var agentConfig = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
    "DRADEREX Controls", "DRADEREX.Eclipse.Agent", "AgentConfig.json");
Console.WriteLine($"Classic Supervisor stand-in watching {(args.Length > 0 ? args[0] : $"the EclipseDirectory of {agentConfig}")}");

while (true)
{
    var folder = args.Length > 0 ? args[0] : EclipseDirectory();
    var signal = folder == null ? null : Path.Combine(folder, "classic-update.signal");
    if (File.Exists(signal))
    {
        // "helperPath=...\npipeName=...\n"; a file still being written is read again next time.
        var fields = File.ReadAllLines(signal).Select(l => l.Split('=', 2)).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1]);
        if (fields.TryGetValue("helperPath", out var helper) && fields.TryGetValue("pipeName", out var pipe))
        {
            File.Delete(signal);
            Console.WriteLine($"Starting {helper} {pipe}");
            Process.Start(helper, [pipe]).Dispose();
        }
    }

    await Task.Delay(500);
}

string? EclipseDirectory()
{
    try
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(agentConfig));
        return doc.RootElement.GetProperty("EclipseDirectory").GetString();
    }
    catch (Exception ex) when (ex is IOException or JsonException or KeyNotFoundException or InvalidOperationException)
    {
        return null;
    }
}
