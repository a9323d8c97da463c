// Stand-in for the Windows service control manager (System.ServiceProcess.ServiceController) used
// off Windows. Services live in a table of JSON files, one per service, in the folder named by
// SERVICE_CONTROL_DIR (default: <temp>/service-control); a running service is a plain child process
// whose PID is recorded in its file. The sc.exe stand-in (Program.cs) works over the same table.
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace System.ServiceProcess;

public enum ServiceControllerStatus
{
    Stopped = 1,
    StartPending = 2,
    StopPending = 3,
    Running = 4,
    ContinuePending = 5,
    PausePending = 6,
    Paused = 7,
}

public enum ServiceStartMode
{
    Boot = 0,
    System = 1,
    Automatic = 2,
    Manual = 3,
    Disabled = 4,
}

/// <summary>Thrown by <see cref="ServiceController.WaitForStatus"/> when the service does not reach the status in time.</summary>
public class TimeoutException : Exception
{
    public TimeoutException() { }
    public TimeoutException(string message) : base(message) { }
    public TimeoutException(string message, Exception innerException) : base(message, innerException) { }
}

public class ServiceController : IDisposable
{
    private ServiceControllerStatus? _status;

    public ServiceController(string serviceName)
    {
        ServiceName = serviceName;
    }

    public string ServiceName { get; }

    public string DisplayName => ServiceTable.Open(ServiceName).DisplayName;

    public ServiceStartMode StartType => ServiceTable.Open(ServiceName).StartType;

    /// <summary>
    /// Running while the recorded process is alive, otherwise Stopped. Read at first access and
    /// kept until <see cref="Refresh"/>, like the real one.
    /// </summary>
    public ServiceControllerStatus Status => _status ??= ServiceTable.GetStatus(ServiceTable.Open(ServiceName));

    /// <summary>True while the service is running (per the cached <see cref="Status"/>).</summary>
    public bool CanStop => Status == ServiceControllerStatus.Running;

    /// <summary>Forgets the cached status; the next <see cref="Status"/> access reads the table again.</summary>
    public void Refresh() => _status = null;

    /// <summary>
    /// Starts the service's binary path as a detached process and records its PID. Throws
    /// <see cref="InvalidOperationException"/> when the service is missing, disabled, already running
    /// or its program cannot be started. Does not refresh the cached <see cref="Status"/>.
    /// </summary>
    public void Start() => ServiceTable.Start(ServiceTable.Open(ServiceName));

    /// <summary>
    /// Kills the service's process tree and waits (up to 30 s) for it to exit. Throws
    /// <see cref="InvalidOperationException"/> when the service is missing or not running.
    /// Does not refresh the cached <see cref="Status"/>.
    /// </summary>
    public void Stop() => ServiceTable.Stop(ServiceTable.Open(ServiceName));

    /// <summary>Polls the table until the status is <paramref name="desired"/>; throws <see cref="TimeoutException"/> when time runs out.</summary>
    public void WaitForStatus(ServiceControllerStatus desired, TimeSpan timeout)
    {
        var clock = Stopwatch.StartNew();
        while (true)
        {
            Refresh();
            if (Status == desired)
                return;
            if (clock.Elapsed >= timeout)
                throw new TimeoutException($"Time out has expired and the operation has not been completed (service '{ServiceName}' did not reach {desired}).");
            Thread.Sleep(TimeSpan.FromMilliseconds(Math.Min(250, Math.Max(1, (timeout - clock.Elapsed).TotalMilliseconds))));
        }
    }

    public void Dispose()
    {
        // Nothing is held open between calls.
    }
}

/// <summary>A failed service operation, carrying the Windows error code sc.exe would report.</summary>
internal sealed class ServiceFailure(string api, int code, string message, Exception? inner = null)
    : InvalidOperationException(message, inner)
{
    public string Api { get; } = api;
    public int Code { get; } = code;
}

internal sealed class ServiceRecord
{
    public string ServiceName { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string BinaryPath { get; set; } = "";
    public ServiceStartMode StartType { get; set; } = ServiceStartMode.Manual;
    public int? ProcessId { get; set; }
}

/// <summary>The service table: one &lt;name&gt;.json per service, names compared case-insensitively.</summary>
internal static class ServiceTable
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public static string Directory
    {
        get
        {
            var dir = Environment.GetEnvironmentVariable("SERVICE_CONTROL_DIR");
            return string.IsNullOrEmpty(dir) ? Path.Combine(Path.GetTempPath(), "service-control") : dir;
        }
    }

    public static bool IsValidName(string name) =>
        name.Length > 0 && name.IndexOfAny(['/', '\\']) < 0 && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
        && name != "." && name != "..";

    public static ServiceRecord? Find(string name)
    {
        if (!IsValidName(name) || !System.IO.Directory.Exists(Directory))
            return null;
        foreach (var file in System.IO.Directory.EnumerateFiles(Directory, "*.json"))
        {
            if (string.Equals(Path.GetFileNameWithoutExtension(file), name, StringComparison.OrdinalIgnoreCase))
                return JsonSerializer.Deserialize<ServiceRecord>(File.ReadAllText(file), Json);
        }
        return null;
    }

    /// <summary>Like <see cref="Find"/>, but a missing service is an error (1060), as with OpenService.</summary>
    public static ServiceRecord Open(string name) =>
        Find(name) ?? throw new ServiceFailure("OpenService", 1060,
            $"Cannot open {name} service on computer '.'. The specified service does not exist as an installed service.");

    public static void Save(ServiceRecord record)
    {
        System.IO.Directory.CreateDirectory(Directory);
        var path = Path.Combine(Directory, record.ServiceName + ".json");
        var temp = path + "." + Environment.ProcessId + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(record, Json));
        File.Move(temp, path, overwrite: true);
    }

    public static void Delete(ServiceRecord record) =>
        File.Delete(Path.Combine(Directory, record.ServiceName + ".json"));

    /// <summary>Running while the recorded PID is a live (non-zombie) process; otherwise Stopped, clearing a stale PID.</summary>
    public static ServiceControllerStatus GetStatus(ServiceRecord record)
    {
        if (record.ProcessId is not int pid)
            return ServiceControllerStatus.Stopped;
        if (IsAlive(pid))
            return ServiceControllerStatus.Running;
        record.ProcessId = null;
        Save(record);
        return ServiceControllerStatus.Stopped;
    }

    public static void Start(ServiceRecord record)
    {
        if (record.StartType == ServiceStartMode.Disabled)
            throw new ServiceFailure("StartService", 1058,
                "The service cannot be started, either because it is disabled or because it has no enabled devices associated with it.");
        if (GetStatus(record) == ServiceControllerStatus.Running)
            throw new ServiceFailure("StartService", 1056, "An instance of the service is already running.");

        var (program, arguments) = SplitCommandLine(record.BinaryPath);
        var info = new ProcessStartInfo(program, arguments) { UseShellExecute = false };
        var folder = Path.GetDirectoryName(program);
        if (!string.IsNullOrEmpty(folder))
            info.WorkingDirectory = folder;
        try
        {
            using var process = Process.Start(info) ?? throw new Win32Exception(2);
            record.ProcessId = process.Id;
        }
        catch (Win32Exception e)
        {
            throw new ServiceFailure("StartService", 2, $"Cannot start service {record.ServiceName}: {e.Message}", e);
        }
        Save(record);
    }

    public static void Stop(ServiceRecord record)
    {
        if (GetStatus(record) != ServiceControllerStatus.Running)
            throw new ServiceFailure("ControlService", 1062, "The service has not been started.");
        try
        {
            using var process = Process.GetProcessById(record.ProcessId!.Value);
            process.Kill(entireProcessTree: true);
            if (!process.WaitForExit(TimeSpan.FromSeconds(30)))
                throw new ServiceFailure("ControlService", 1053,
                    "The service did not respond to the start or control request in a timely fashion.");
        }
        catch (ArgumentException)
        {
            // Exited between the status check and the kill.
        }
        record.ProcessId = null;
        Save(record);
    }

    /// <summary>Splits a binary path into the executable (double-quoted, or up to the first space) and the rest.</summary>
    public static (string Program, string Arguments) SplitCommandLine(string commandLine)
    {
        var text = commandLine.Trim();
        if (text.StartsWith('"'))
        {
            var close = text.IndexOf('"', 1);
            return close < 0 ? (text[1..], "") : (text[1..close], text[(close + 1)..].Trim());
        }
        var space = text.IndexOfAny([' ', '\t']);
        return space < 0 ? (text, "") : (text[..space], text[(space + 1)..].Trim());
    }

    private static bool IsAlive(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            if (process.HasExited)
                return false;
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException)
        {
            return false;
        }
        // A zombie (exited, not yet reaped) still has a PID; /proc/<pid>/stat shows its state after the ")".
        try
        {
            var stat = File.ReadAllText($"/proc/{pid}/stat");
            var state = stat[(stat.LastIndexOf(')') + 1)..].TrimStart();
            return !(state.StartsWith('Z') || state.StartsWith('X'));
        }
        catch (IOException)
        {
            return !File.Exists("/proc/self/stat"); // no procfs: trust HasExited
        }
    }
}
