/*
 * Runs real workloads, small Python HTTP servers started directly or as a registered service, and
 * checks how the supervisor starts, health-checks, restarts and stops them. The main test builds a
 * workloads file with a dependency chain, a managed service, a monitor-only entry and an entry
 * whose dependency is absent. It then kills processes with and without a recovery pause. Two
 * shorter tests check the workload API and page, and that an unreadable workloads file is never
 * overwritten.
 */
using System.Diagnostics;
using System.Text.Json;
using DRADEREX.Eclipse.Models;
using DRADEREX.Eclipse.Services;
using Microsoft.Extensions.DependencyInjection;
using static DRADEREX.Eclipse.Tests.TestWorkloads;

namespace DRADEREX.Eclipse.Tests;

/// <summary>
/// Runs real workloads: small Python HTTP servers, one of them as a service of the service
/// control stand-in.
/// </summary>
public class SupervisionTests
{
    /// <summary>
    /// A fixed one-second restart delay with no jitter, so a killed workload comes back within the
    /// test's waits.
    /// </summary>
    private static readonly Dictionary<string, string?> FastRestarts = new()
    {
        ["Supervisor:RestartConfiguration:Strategy"] = "Fixed",
        ["Supervisor:RestartConfiguration:InitialDelay"] = "00:00:01",
        ["Supervisor:RestartConfiguration:JitterFactor"] = "0",
    };

    [Fact]
    public async Task Starts_in_dependency_order_restarts_a_crashed_workload_unless_paused_and_stops_all()
    {
        var (portA, portB, portService) = (FreePort(), FreePort(), FreePort());
        var serviceName = "test-svc-" + Guid.NewGuid().ToString("N")[..8];
        using var factory = new SupervisorFactory(FastRestarts);
        UseServiceControl();
        // The service's version is read from this file; the trailing newline is dropped, as the
        // later wait for 1.2.3 shows.
        File.WriteAllText(Path.Combine(factory.Root, "version.txt"), "1.2.3\n");
        RunServiceControl("create", serviceName, "binPath=", $"/usr/bin/python3 -m http.server {portService} --bind 127.0.0.1");
        WriteWorkloads(factory.Root,
            Hosted("b", portB, "a"),
            Hosted("a", portA),
            new
            {
                id = "svc", updateMode = "Managed", serviceName, healthCheck = HttpCheck(portService),
                versionDetection = new { type = "File", filePath = Path.Combine(factory.Root, "version.txt") }
            },
            new { id = "mon", updateMode = "Monitor", healthCheck = HttpCheck(FreePort()) },
            Hosted("orphan", FreePort(), "missing"));

        var registry = factory.Services.GetRequiredService<IWorkloadRegistry>();
        await WaitUntil(() => registry.GetWorkloadState("b").Status == WorkloadStatus.Running);
        await WaitUntil(() => registry.GetWorkloadState("svc").LastHealthCheck.IsHealthy);
        await WaitUntil(() => registry.GetWorkloadState("svc").DetectedVersion == "1.2.3");

        Assert.True(registry.GetWorkloadState("a").StartTime < registry.GetWorkloadState("b").StartTime);
        await WaitUntil(() => registry.GetWorkloadState("mon").LastHealthCheck.HealthStatus == "Stopped");
        Assert.Equal(WorkloadStatus.Stopped, registry.GetWorkloadState("mon").Status);
        Assert.Equal(WorkloadStatus.Stopped, registry.GetWorkloadState("orphan").Status);
        Assert.Equal("Dependency missing is not running", registry.GetWorkloadState("orphan").LastError);

        var firstPid = registry.GetWorkloadState("a").ProcessId!.Value;
        Process.GetProcessById(firstPid).Kill();
        // A new process id shows the killed workload was started again.
        await WaitUntil(() => registry.GetWorkloadState("a").ProcessId is int pid && pid != firstPid);
        Assert.Equal(1, registry.GetWorkloadState("a").RestartAttempts);

        var pause = factory.Services.GetRequiredService<IRecoveryPauseService>();
        // With restarts paused, the next kill leaves the workload Failed. Three seconds spans
        // three restart delays, and the skipped restart is counted once.
        await pause.SetLocalPauseAsync(true, "test");
        Process.GetProcessById(registry.GetWorkloadState("a").ProcessId!.Value).Kill();
        await WaitUntil(() => registry.GetWorkloadState("a").Status == WorkloadStatus.Failed);
        await Task.Delay(3000);
        Assert.Equal(WorkloadStatus.Failed, registry.GetWorkloadState("a").Status);
        Assert.Equal(1, pause.RestartsSkipped);

        var pidB = registry.GetWorkloadState("b").ProcessId!.Value;
        // Disposing the supervisor here, before the asserts, stops its hosted processes and the
        // managed service.
        await factory.DisposeAsync();
        Assert.True(HasExited(pidB));
        Assert.Contains("STOPPED", RunServiceControl("query", serviceName));
    }

    [Fact]
    public async Task Workload_api_and_test_page_show_the_workloads()
    {
        using var factory = new SupervisorFactory();
        WriteWorkloads(factory.Root, new { id = "mon", name = "Observed one", updateMode = "Monitor", healthCheck = HttpCheck(FreePort()) });

        var workloads = await factory.CreateClientWithKey().GetStringAsync("api/workloads");
        // The page is fetched without the API key, and the API with it.
        var page = await factory.CreateClient().GetStringAsync("workload-test");

        using var json = JsonDocument.Parse(workloads);
        Assert.Equal("mon", json.RootElement[0].GetProperty("workload").GetProperty("id").GetString());
        Assert.Contains("mon", page);
    }

    [Fact]
    public async Task A_definition_is_not_saved_over_a_workloads_file_that_cannot_be_read()
    {
        using var factory = new SupervisorFactory();
        WriteWorkloads(factory.Root, new { id = "mon", updateMode = "Monitor" }, new { id = "other", updateMode = "Monitor" });
        var registry = factory.Services.GetRequiredService<IWorkloadRegistry>();
        await WaitUntil(() => registry.GetWorkload("other") != null);
        var file = Path.Combine(factory.Root, "state", "workloads.json");
        // Overwriting the file with unreadable JSON after it was loaded makes the next save fail.
        File.WriteAllText(file, "[{");

        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            factory.Services.GetRequiredService<ISupervisorService>().SetAutoRestartEnabledAsync("mon", false, CancellationToken.None));
        // The unreadable file is left exactly as written.
        Assert.Equal("[{", File.ReadAllText(file));
    }

    /// <summary>
    /// Definition of a hosted Python HTTP server on the port, health-checked there, and depending
    /// on the given ids.
    /// </summary>
    private static object Hosted(string id, int port, params string[] dependsOn) => new
    {
        id,
        updateMode = "Hosted",
        executablePath = "/usr/bin/python3",
        arguments = $"-m http.server {port} --bind 127.0.0.1",
        dependsOn,
        healthCheck = HttpCheck(port)
    };

    /// <summary>
    /// True when the process has exited or no longer exists, since GetProcessById throws
    /// ArgumentException for an id with no running process.
    /// </summary>
    private static bool HasExited(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return process.HasExited;
        }
        catch (ArgumentException)
        {
            return true;
        }
    }
}
