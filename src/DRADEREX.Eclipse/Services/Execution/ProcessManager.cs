/*
 * Starts and stops workloads either as Windows services or as plain processes, and records each
 * start and stop in the workload registry. A workload with a service name goes through the service
 * controller and gets no process id. Otherwise, the process id kept in the registry decides
 * whether a copy is already running, and a new process is launched from the resolved executable
 * path. A service's binary path is read and changed by running sc.exe and parsing its output.
 */
using System.Diagnostics;
using System.ServiceProcess;
using DRADEREX.Eclipse.Configuration;
using DRADEREX.Eclipse.Models;
using Microsoft.Extensions.Options;

namespace DRADEREX.Eclipse.Services.Execution;

/// <summary>
/// A Hosted workload's relative ExecutablePath is resolved in its current install folder,
/// WorkloadsDirectory/&lt;id&gt;/current; its working directory defaults to the executable's folder.
/// </summary>
public class ProcessManager : IProcessManager
{
    private readonly ILogger<ProcessManager> _logger;
    private readonly IOptionsMonitor<SupervisorConfiguration> _configuration;
    private readonly IWorkloadRegistry _workloadRegistry;

    public ProcessManager(
        ILogger<ProcessManager> logger,
        IOptionsMonitor<SupervisorConfiguration> configuration,
        IWorkloadRegistry workloadRegistry)
    {
        _logger = logger;
        _configuration = configuration;
        _workloadRegistry = workloadRegistry;
    }

    public async Task<ProcessStartResult> StartProcessAsync(WorkloadDefinition workload, CancellationToken cancellationToken = default)
    {
        try
        {
            int? processId = null;
            // A non-empty service name takes precedence over any executable path.
            if (!string.IsNullOrEmpty(workload.ServiceName))
            {
                using var service = new ServiceController(workload.ServiceName);
                if (service.Status != ServiceControllerStatus.Running)
                {
                    service.Start();
                    // A service still not Running after this many seconds makes WaitForStatus
                    // throw, which the catch below returns as a failed start.
                    var timeout = TimeSpan.FromSeconds(_configuration.CurrentValue.ServiceStartTimeoutSeconds);
                    await Task.Run(() => service.WaitForStatus(ServiceControllerStatus.Running, timeout), cancellationToken);
                }
            }
            else if (_workloadRegistry.GetWorkloadState(workload.Id).ProcessId is int running && IsProcessRunning(running))
            {
                // Already running: a second copy would only fight the first for its port and files.
                return new ProcessStartResult { Success = true, ProcessId = running };
            }
            else
            {
                var executablePath = ResolveExecutablePath(workload);
                if (!File.Exists(executablePath))
                {
                    return new ProcessStartResult { ErrorMessage = $"Executable not found: {executablePath}" };
                }

                // UseShellExecute false starts the executable directly; the working directory
                // falls back to the executable's own folder.
                var startInfo = new ProcessStartInfo(executablePath, workload.Arguments ?? string.Empty)
                {
                    UseShellExecute = false,
                    WorkingDirectory = string.IsNullOrEmpty(workload.WorkingDirectory)
                        ? Path.GetDirectoryName(executablePath)!
                        : workload.WorkingDirectory
                };
                // Disposing the Process object releases only the handle; the started process keeps
                // running and is tracked by its id.
                using var process = Process.Start(startInfo)
                    ?? throw new InvalidOperationException($"Process for {executablePath} did not start");
                processId = process.Id;
            }

            // For a service, processId stays null, so the state records no process id.
            await _workloadRegistry.UpdateWorkloadStateAsync(workload.Id, state =>
            {
                state.ProcessId = processId;
                state.StartTime = DateTime.UtcNow;
                state.StopTime = null;
                state.LastExitCode = null;
            }, cancellationToken);

            _logger.LogInformation("Started workload {WorkloadId} ({Target})", workload.Id,
                processId.HasValue ? $"PID {processId}" : $"service {workload.ServiceName}");
            return new ProcessStartResult { Success = true, ProcessId = processId };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure other than cancellation is logged and returned as a result carrying the
            // exception's message rather than thrown.
            _logger.LogWarning(ex, "Failed to start workload {WorkloadId}", workload.Id);
            return new ProcessStartResult { ErrorMessage = ex.Message };
        }
    }

    public async Task StopProcessAsync(WorkloadDefinition workload, CancellationToken cancellationToken = default)
    {
        var state = _workloadRegistry.GetWorkloadState(workload.Id);
        if (!string.IsNullOrEmpty(workload.ServiceName))
        {
            using var service = new ServiceController(workload.ServiceName);
            if (service.Status != ServiceControllerStatus.Stopped)
            {
                service.Stop();
                // A service stop waits a fixed 30 seconds, independent of the start timeout
                // setting.
                await Task.Run(() => service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30)), cancellationToken);
            }
        }
        else if (state.ProcessId.HasValue && IsProcessRunning(state.ProcessId.Value))
        {
            using var process = Process.GetProcessById(state.ProcessId.Value);
            // Kills the whole tree so child processes started by the workload do not outlive it.
            process.Kill(entireProcessTree: true);
            await process.WaitForExitAsync(cancellationToken);
        }

        // The state is cleared and stamped even when nothing was running.
        await _workloadRegistry.UpdateWorkloadStateAsync(workload.Id, s =>
        {
            s.ProcessId = null;
            s.StopTime = DateTime.UtcNow;
        }, cancellationToken);
    }

    public bool IsProcessRunning(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            // An id with no process throws ArgumentException; both caught exceptions count as not
            // running.
            return !process.HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    public string? GetServiceBinaryPath(string serviceName)
    {
        // sc qc prints a line such as "BINARY_PATH_NAME   : C:\App\svc.exe". Splitting on the
        // first colon only keeps the drive colon, giving "C:\App\svc.exe". A non-zero exit or no
        // such line gives null.
        var (exitCode, output) = RunServiceControl("qc", serviceName);
        return exitCode != 0 ? null : output.Split('\n').Select(l => l.Trim())
            .FirstOrDefault(l => l.StartsWith("BINARY_PATH_NAME", StringComparison.Ordinal))?.Split(':', 2)[1].Trim();
    }

    public Task<bool> UpdateServiceBinaryPathAsync(string serviceName, string binaryPath)
    {
        // sc.exe takes "binPath=" and the value as separate arguments.
        var (exitCode, output) = RunServiceControl("config", serviceName, "binPath=", binaryPath);
        if (exitCode != 0)
        {
            _logger.LogError("Failed to set the binary path of service {ServiceName}: {Output}", serviceName, output.Trim());
        }

        // The work is synchronous; the result is only wrapped to fit the asynchronous signature.
        return Task.FromResult(exitCode == 0);
    }

    private (int ExitCode, string Output) RunServiceControl(params string[] arguments)
    {
        try
        {
            var startInfo = new ProcessStartInfo("sc.exe") { RedirectStandardOutput = true, UseShellExecute = false };
            // ArgumentList quotes each argument on its own, so a path containing spaces stays a
            // single argument.
            foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
            using var sc = Process.Start(startInfo)!;
            // Output is read to the end before waiting, so sc.exe cannot stall on a full output
            // pipe while this waits for it to exit.
            var output = sc.StandardOutput.ReadToEnd();
            sc.WaitForExit();
            return (sc.ExitCode, output);
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            _logger.LogWarning("sc.exe could not be run: {Message}", ex.Message);
            // -1 stands for "could not be started" and is handled like any failing exit code.
            return (-1, ex.Message);
        }
    }

    /// <summary>
    /// Example: WorkloadsDirectory C:\w, id api and ExecutablePath bin\api.exe give
    /// C:\w\api\current\bin\api.exe; GetFullPath also resolves ".." segments.
    /// </summary>
    private string ResolveExecutablePath(WorkloadDefinition workload) =>
        Path.IsPathRooted(workload.ExecutablePath)
            ? workload.ExecutablePath
            : Path.GetFullPath(Path.Combine(_configuration.CurrentValue.WorkloadsDirectory, workload.Id, "current", workload.ExecutablePath));
}
