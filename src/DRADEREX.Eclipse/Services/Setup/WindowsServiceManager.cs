using System.Diagnostics;

namespace DRADEREX.Eclipse.Services.Setup;

/// <summary>
/// Stops or disables Windows services by name, reporting failures as a flag and message instead of
/// throwing.
/// </summary>
public class WindowsServiceManager
{
    private readonly ILogger<WindowsServiceManager> _logger;

    public WindowsServiceManager(ILogger<WindowsServiceManager> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Stops a Windows service
    /// </summary>
    /// <param name="serviceName">Name of the service to stop</param>
    /// <param name="timeout">Maximum time to wait for service to stop</param>
    /// <returns>Success status and error message if failed</returns>
    public async Task<(bool Success, string? ErrorMessage)> StopServiceAsync(string serviceName, TimeSpan? timeout = null)
    {
        // Defaults to 30 seconds when no timeout is given.
        timeout ??= TimeSpan.FromSeconds(30);

        try
        {
            using var controller = new System.ServiceProcess.ServiceController(serviceName);

            // Check if service exists
            try
            {
                // Forces the lookup so a missing service is reported as not found before any stop
                // attempt.
                var _ = controller.Status;
            }
            catch (InvalidOperationException)
            {
                return (false, $"Service '{serviceName}' not found");
            }

            // Check if already stopped
            if (controller.Status == System.ServiceProcess.ServiceControllerStatus.Stopped)
            {
                _logger.LogInformation("Service {ServiceName} is already stopped", serviceName);
                return (true, null);
            }

            // Check if service can be stopped
            if (!controller.CanStop)
            {
                return (false, $"Service '{serviceName}' cannot be stopped");
            }

            _logger.LogInformation("Stopping service {ServiceName}", serviceName);
            
            // Start the stop operation
            controller.Stop();

            // Wait for the service to stop with timeout
            await Task.Run(() =>
            {
                try
                {
                    controller.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, timeout.Value);
                }
                catch (System.ServiceProcess.TimeoutException)
                {
                    throw new TimeoutException($"Service '{serviceName}' did not stop within {timeout.Value.TotalSeconds} seconds");
                }
            });

            _logger.LogInformation("Service {ServiceName} stopped successfully", serviceName);
            return (true, null);
        }
        catch (TimeoutException ex)
        {
            _logger.LogError(ex, "Timeout stopping service {ServiceName}", serviceName);
            return (false, ex.Message);
        }
        catch (InvalidOperationException ex)
        {
            _logger.LogError(ex, "Invalid operation stopping service {ServiceName}", serviceName);
            return (false, $"Cannot stop service '{serviceName}': {ex.Message}");
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            _logger.LogError(ex, "Win32 error stopping service {ServiceName}", serviceName);
            // Any Win32 failure, not only access denied, gets this message, and its detail is only
            // logged.
            return (false, $"Access denied or system error stopping service '{serviceName}'");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error stopping service {ServiceName}", serviceName);
            return (false, $"Unexpected error stopping service '{serviceName}': {ex.Message}");
        }
    }

    /// <summary>
    /// Sets a Windows service to disabled start type
    /// </summary>
    /// <param name="serviceName">Name of the service to disable</param>
    /// <returns>Success status and error message if failed</returns>
    public async Task<(bool Success, string? ErrorMessage)> DisableServiceAsync(string serviceName)
    {
        try
        {
            _logger.LogInformation("Disabling service {ServiceName}", serviceName);

            // Use sc.exe to change start type to disabled
            var psi = new ProcessStartInfo
            {
                FileName = "sc.exe",
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // ArgumentList passes the service name as one argument; sc.exe requires "start=" and
            // its value as two arguments.
            psi.ArgumentList.Add("config");
            psi.ArgumentList.Add(serviceName);
            psi.ArgumentList.Add("start=");
            psi.ArgumentList.Add("disabled");

            using var process = Process.Start(psi);
            if (process == null)
            {
                return (false, "Failed to start sc.exe process");
            }

            // Stdout is read to the end before stderr; a child that fills the stderr pipe first
            // could stall both.
            var output = await process.StandardOutput.ReadToEndAsync();
            var error = await process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();

            if (process.ExitCode == 0)
            {
                _logger.LogInformation("Service {ServiceName} disabled successfully", serviceName);
                return (true, null);
            }
            else
            {
                // Falls back to stdout because sc.exe may report failures there.
                var errorMessage = string.IsNullOrWhiteSpace(error) ? output : error;
                _logger.LogError("Failed to disable service {ServiceName}: {Error}", serviceName, errorMessage);
                return (false, $"Failed to disable service: {errorMessage}");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error disabling service {ServiceName}", serviceName);
            return (false, $"Error disabling service: {ex.Message}");
        }
    }

    /// <summary>
    /// Stops and disables a Windows service (convenience method combining both operations)
    /// </summary>
    /// <param name="serviceName">Name of the service to stop and disable</param>
    /// <param name="timeout">Maximum time to wait for service to stop</param>
    /// <returns>Success status and error message if failed</returns>
    public async Task<(bool Success, string? ErrorMessage)> StopAndDisableServiceAsync(string serviceName, TimeSpan? timeout = null)
    {
        // First stop the service
        var (stopSuccess, stopError) = await StopServiceAsync(serviceName, timeout);
        if (!stopSuccess)
        {
            return (false, stopError);
        }

        // Then disable it
        var (disableSuccess, disableError) = await DisableServiceAsync(serviceName);
        if (!disableSuccess)
        {
            return (false, disableError);
        }

        return (true, null);
    }

    /// <summary>
    /// Gets the current status of a Windows service
    /// </summary>
    /// <param name="serviceName">Name of the service</param>
    /// <returns>Service status or null if service not found</returns>
    public System.ServiceProcess.ServiceControllerStatus? GetServiceStatus(string serviceName)
    {
        try
        {
            using var controller = new System.ServiceProcess.ServiceController(serviceName);
            return controller.Status;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting status for service {ServiceName}", serviceName);
            return null;
        }
    }
}
