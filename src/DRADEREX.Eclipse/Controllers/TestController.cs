/*
 * Offers diagnostic endpoints for checking telemetry and Raygun error reporting. The telemetry GET
 * starts an activity from a shared activity source and a workload tracking scope from
 * ITelemetryService, then reports whether the activity was actually created. Two supervisor-only
 * POSTs build tagged test exceptions: one logs it through ILogger or rethrows it unhandled, and
 * the other logs it from a detached background task. An anonymous GET reports Raygun settings, the
 * NLog "raygun" target and the host environment.
 */
using System.Diagnostics;
using DRADEREX.Eclipse.Services.Telemetry;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace DRADEREX.Eclipse.Controllers;

/// <summary>
/// Test controller for telemetry integration testing
/// </summary>
[ApiController]
[Route("api/[controller]")]
public class TestController : ControllerBase
{
    /// <summary>
    /// The background task in ThrowBackgroundException captures this logger, so it is still used
    /// after the request has finished.
    /// </summary>
    private readonly ITelemetryService _telemetryService;
    private readonly ILogger<TestController> _logger;

    public TestController(ITelemetryService telemetryService, ILogger<TestController> logger)
    {
        _telemetryService = telemetryService;
        _logger = logger;
    }

    /// <summary>
    /// Test telemetry endpoint that creates traces and metrics
    /// </summary>
    [HttpGet("telemetry")]
    public IActionResult TestTelemetry()
    {
        _logger.LogInformation("Test telemetry endpoint called");

        // Create a child activity
        using var testActivity = TelemetryActivitySource.WorkloadOperations.StartActivity(
            "test.telemetry",
            ActivityKind.Internal);
            
        // StartActivity returns null when no listener samples the source, so the tags and the Id
        // are only read inside this guard.
        if (testActivity != null)
        {
            testActivity.SetTag("test", "true");
            testActivity.SetTag("endpoint", "test");
            
            _logger.LogInformation("Test activity created with ID: {ActivityId}", testActivity.Id);
        }
        else
        {
            _logger.LogWarning("Test activity was null - this likely means the activity source is not being listened to");
        }

        // Also track it with telemetry service
        using var workloadActivity = _telemetryService.TrackWorkloadStart("test-workload", "api-test");

        // The response object is built before the two using declarations dispose the activities at
        // method exit, so ActivityId still holds the live Id.
        return Ok(new
        {
            Message = "Telemetry test completed",
            ActivityCreated = testActivity != null,
            ActivityId = testActivity?.Id
        });
    }

    /// <summary>
    /// Test endpoint that throws an exception for Raygun testing
    /// This endpoint is for verifying Raygun exception tracking integration
    /// </summary>
    [HttpPost("throw-exception")]
    [Authorize(Policy = "SupervisorPolicy")]
    public IActionResult ThrowException([FromQuery] string? message = null, [FromQuery] bool useLogger = true)
    {
        // Only a null message falls back to the default, so an empty query value is kept as an
        // empty message.
        var errorMessage = message ?? "Test exception from supervisor API";
        
        // The collection initializer adds entries to the exception's existing Data dictionary,
        // which the logging pipeline can attach as context.
        var testException = new InvalidOperationException(errorMessage)
        {
            Data =
            {
                ["TestType"] = "RaygunIntegrationTest",
                ["Timestamp"] = DateTime.UtcNow,
                ["MachineName"] = Environment.MachineName,
                ["Source"] = "TestController"
            }
        };

        if (useLogger)
        {
            // Test via ILogger (tests NLog -> Raygun path)
            _logger.LogError(testException, "Test exception triggered via API for Raygun verification");
            
            // Returns 500 even though the exception was only logged, so the caller sees a failure
            // status without anything propagating.
            return StatusCode(500, new
            {
                Message = "Test exception logged",
                Exception = errorMessage,
                Path = "ILogger.LogError",
                Timestamp = DateTime.UtcNow
            });
        }
        else
        {
            // Test unhandled exception path
            throw testException;
        }
    }

    /// <summary>
    /// Test endpoint that throws exception in background task
    /// </summary>
    [HttpPost("throw-background-exception")]
    [Authorize(Policy = "SupervisorPolicy")]
    public IActionResult ThrowBackgroundException([FromQuery] string? message = null)
    {
        var errorMessage = message ?? "Test background task exception";
        
        // The task is discarded rather than awaited, so the 200 response returns at once; the
        // exception is created and logged inside the task.
        _ = Task.Run(async () =>
        {
            await Task.Delay(1000); // Give time for response to be sent
            
            var testException = new InvalidOperationException(errorMessage)
            {
                Data =
                {
                    ["TestType"] = "BackgroundTaskException",
                    ["TaskId"] = Task.CurrentId,
                    ["ThreadId"] = Thread.CurrentThread.ManagedThreadId
                }
            };
            
            _logger.LogError(testException, "Test exception from background task");
        });
        
        return Ok(new
        {
            Message = "Background task started, exception will be thrown in 1 second",
            Timestamp = DateTime.UtcNow
        });
    }

    /// <summary>
    /// Get current Raygun configuration status
    /// </summary>
    [HttpGet("raygun-status")]
    [AllowAnonymous]
    public IActionResult GetRaygunStatus()
    {
        // GetService returns null when RaygunConfiguration is not registered, and IsEnabled then
        // reports false.
        var raygunConfig = HttpContext.RequestServices.GetService<RaygunConfiguration>();
        var loggingConfig = NLog.LogManager.Configuration;
        // The configuration can be null when NLog has none loaded, so the target lookup is
        // null-conditional.
        var raygunTarget = loggingConfig?.FindTargetByName("raygun");

        return Ok(new
        {
            Configuration = new
            {
                IsEnabled = raygunConfig?.IsEnabled ?? false
            },
            NLogTarget = new
            {
                TargetExists = raygunTarget != null,
                TargetType = raygunTarget?.GetType().Name,
                HasApiKey = raygunTarget is NLog.Raygun.RaygunTarget rt && !string.IsNullOrEmpty(rt.ApiKey)
            },
            Environment = new
            {
                ASPNETCORE_ENVIRONMENT = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") ?? "Production",
                MachineName = Environment.MachineName,
                IsDevelopment = HttpContext.RequestServices.GetRequiredService<IWebHostEnvironment>().IsDevelopment()
            }
        });
    }
}
