using DRADEREX.Eclipse.Models;

namespace DRADEREX.Eclipse.Services.Execution;

/// <summary>
/// Starts and stops what a workload runs: a Windows service when it has a ServiceName, otherwise
/// its executable as a process.
/// </summary>
public interface IProcessManager
{
    /// <summary>
    /// Starts the workload and records its process id and start time in its state.
    /// </summary>
    Task<ProcessStartResult> StartProcessAsync(WorkloadDefinition workload, CancellationToken cancellationToken = default);

    /// <summary>
    /// Stops the workload's service or process and clears its process id.
    /// </summary>
    Task StopProcessAsync(WorkloadDefinition workload, CancellationToken cancellationToken = default);

    bool IsProcessRunning(int processId);

    /// <summary>
    /// The service's command line as "sc.exe qc" reports it; null when it cannot be read.
    /// </summary>
    string? GetServiceBinaryPath(string serviceName);

    /// <summary>
    /// Points the service at another command line through "sc.exe config ... binPath=".
    /// </summary>
    Task<bool> UpdateServiceBinaryPathAsync(string serviceName, string binaryPath);
}

public class ProcessStartResult
{
    public bool Success { get; set; }
    public int? ProcessId { get; set; }
    public string? ErrorMessage { get; set; }
}
