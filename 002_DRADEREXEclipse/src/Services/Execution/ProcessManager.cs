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
            if (!string.IsNullOrEmpty(workload.ServiceName))
            {
                using var service = new ServiceController(workload.ServiceName);
                if (service.Status != ServiceControllerStatus.Running)
                {
                    service.Start();
                    var timeout = TimeSpan.FromSeconds(_configuration.CurrentValue.ServiceStartTimeoutSeconds);
                    await Task.Run(() => service.WaitForStatus(ServiceControllerStatus.Running, timeout), cancellationToken);
                }
            }
            else
            {
                var executablePath = ResolveExecutablePath(workload);
                if (!File.Exists(executablePath))
                {
                    return new ProcessStartResult { ErrorMessage = $"Executable not found: {executablePath}" };
                }

                var startInfo = new ProcessStartInfo(executablePath, workload.Arguments ?? string.Empty)
                {
                    UseShellExecute = false,
                    WorkingDirectory = string.IsNullOrEmpty(workload.WorkingDirectory)
                        ? Path.GetDirectoryName(executablePath)!
                        : workload.WorkingDirectory
                };
                using var process = Process.Start(startInfo)
                    ?? throw new InvalidOperationException($"Process for {executablePath} did not start");
                processId = process.Id;
            }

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
                await Task.Run(() => service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30)), cancellationToken);
            }
        }
        else if (state.ProcessId.HasValue && IsProcessRunning(state.ProcessId.Value))
        {
            using var process = Process.GetProcessById(state.ProcessId.Value);
            process.Kill(entireProcessTree: true);
            await process.WaitForExitAsync(cancellationToken);
        }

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

    private string ResolveExecutablePath(WorkloadDefinition workload) =>
        Path.IsPathRooted(workload.ExecutablePath)
            ? workload.ExecutablePath
            : Path.GetFullPath(Path.Combine(_configuration.CurrentValue.WorkloadsDirectory, workload.Id, "current", workload.ExecutablePath));
}
