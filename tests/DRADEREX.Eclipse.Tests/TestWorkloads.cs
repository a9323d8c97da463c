using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace DRADEREX.Eclipse.Tests;

/// <summary>
/// Workloads for the tests: small Python HTTP servers, given as definitions or packed as .nupkg.
/// </summary>
public static class TestWorkloads
{
    public static object HttpCheck(int port) => new
    {
        type = "Http",
        httpEndpoint = $"http://127.0.0.1:{port}/",
        intervalSeconds = 1,
        startupGracePeriodSeconds = 2
    };

    public static void WriteWorkloads(string root, params object[] workloads)
    {
        Directory.CreateDirectory(Path.Combine(root, "state"));
        File.WriteAllText(Path.Combine(root, "state", "workloads.json"), JsonSerializer.Serialize(workloads));
    }

    /// <summary>
    /// A package whose <paramref name="executable"/> serves HTTP on the port, or exits at once
    /// when <paramref name="broken"/>; <paramref name="dependsOn"/> goes into its dependency
    /// manifest.
    /// </summary>
    public static string Pack(string folder, string packageId, string version, int port, bool broken = false, string executable = "run.sh", string? dependsOn = null)
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, $"{packageId}.{version}.nupkg");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        Write(zip, $"{packageId}.nuspec",
            $"<?xml version=\"1.0\"?><package xmlns=\"http://schemas.microsoft.com/packaging/2013/05/nuspec.xsd\"><metadata><id>{packageId}</id><version>{version}</version><authors>test</authors><description>test</description></metadata></package>");
        Write(zip, executable, broken ? "#!/bin/sh\nexit 3\n" : $"#!/bin/sh\nexec python3 -m http.server {port} --bind 127.0.0.1\n");
        if (dependsOn != null)
        {
            Write(zip, "dependency-manifest.json", $"{{\"dependencies\":{{\"{dependsOn}\":{{\"minimumVersion\":\"1.0.0\"}}}}}}");
        }

        return path;
    }

    private static readonly Lazy<bool> ServiceControl = new(() =>
    {
        Environment.SetEnvironmentVariable("SERVICE_CONTROL_DIR", Directory.CreateTempSubdirectory("services-").FullName);
        Environment.SetEnvironmentVariable("PATH", Path.Combine(RepositoryRoot(), "stubs", "ServiceControl") + ":" + Environment.GetEnvironmentVariable("PATH"));
        return true;
    });

    /// <summary>
    /// Points this test run, once, at one service table of the service control stand-in and puts
    /// its sc.exe on the PATH; tests keep apart by their service names.
    /// </summary>
    public static void UseServiceControl() => _ = ServiceControl.Value;

    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public static async Task WaitUntil(Func<bool> condition, int seconds = 40)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            await Task.Delay(200);
        }
    }

    public static string RunServiceControl(params string[] args)
    {
        var script = Path.Combine(RepositoryRoot(), "stubs", "ServiceControl", "sc.exe");
        var startInfo = new ProcessStartInfo(script) { RedirectStandardOutput = true };
        foreach (var arg in args) startInfo.ArgumentList.Add(arg);
        using var process = Process.Start(startInfo)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    public static string RepositoryRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "DRADEREX.Eclipse.slnx"))) directory = directory.Parent!;
        return directory.FullName;
    }

    /// <summary>
    /// Starts a stand-in server in <paramref name="workingDirectory"/> (so it reads no settings
    /// of the Supervisor's) and waits until <paramref name="readyUrl"/>, when given, answers;
    /// disposing stops it.
    /// </summary>
    public static IDisposable StartServer(string fileName, string[] args, Dictionary<string, string> environment, string workingDirectory, string? readyUrl)
    {
        var startInfo = new ProcessStartInfo(fileName) { WorkingDirectory = workingDirectory, RedirectStandardOutput = true };
        foreach (var arg in args) startInfo.ArgumentList.Add(arg);
        foreach (var (key, value) in environment) startInfo.Environment[key] = value;
        var server = new ServerProcess(Process.Start(startInfo)!);
        server.Process.BeginOutputReadLine();
        if (readyUrl == null) return server;
        using var client = new HttpClient();
        WaitUntil(() =>
        {
            try { return client.GetAsync(readyUrl).Result is { } response; }
            catch (AggregateException) { return false; }
        }).Wait();
        return server;
    }

    /// <summary>
    /// Hands each report on as it is made (unlike <see cref="Progress{T}"/>, which posts).
    /// </summary>
    public sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }

    /// <summary>
    /// Writes <paramref name="content"/> as JSON to a file of this machine's; disposing puts back
    /// what was there before (or deletes the file).
    /// </summary>
    public static IDisposable ReplaceMachineFile(string path, object content)
    {
        var previous = File.Exists(path) ? File.ReadAllText(path) : null;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(content));
        return new Restore(() =>
        {
            if (previous == null) File.Delete(path);
            else File.WriteAllText(path, previous);
        });
    }

    private sealed class Restore(Action restore) : IDisposable
    {
        public void Dispose() => restore();
    }

    private sealed class ServerProcess(Process process) : IDisposable
    {
        public Process Process { get; } = process;

        public void Dispose()
        {
            Process.Kill(entireProcessTree: true);
            Process.Dispose();
        }
    }

    private static void Write(ZipArchive zip, string name, string text)
    {
        using var writer = new StreamWriter(zip.CreateEntry(name).Open());
        writer.Write(text);
    }
}
