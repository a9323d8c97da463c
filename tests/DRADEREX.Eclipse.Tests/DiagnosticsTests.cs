/*
 * Runs a Supervisor without a portal. One test kills a hosted python workload's process and checks
 * that the failure and the restart show up in the events api, both by day count and by date, and
 * that a date that does not parse gives 400. Another follows a log file through a SignalR hub
 * client and through an in-process observer as it grows and is truncated. The last calls the test
 * api and reads the Raygun status.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using DRADEREX.Eclipse.Models.LogViewer;
using DRADEREX.Eclipse.Services;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using static DRADEREX.Eclipse.Tests.TestWorkloads;

namespace DRADEREX.Eclipse.Tests;

/// <summary>
/// Workload events, the live log tail and the test API, on a Supervisor without a portal.
/// </summary>
public class DiagnosticsTests
{
    [Fact]
    public async Task Records_a_crash_and_its_restart_as_the_days_events_and_refuses_a_bad_date()
    {
        var port = FreePort();
        // A fixed one-second restart delay makes the restart come soon after the kill.
        using var factory = new SupervisorFactory(new()
        {
            ["Supervisor:RestartConfiguration:Strategy"] = "Fixed",
            ["Supervisor:RestartConfiguration:InitialDelay"] = "00:00:01",
        });
        WriteWorkloads(factory.Root, new
        {
            id = "web", updateMode = "Hosted", executablePath = "/usr/bin/python3",
            arguments = $"-m http.server {port} --bind 127.0.0.1", healthCheck = HttpCheck(port)
        });
        var registry = factory.Services.GetRequiredService<IWorkloadRegistry>();
        await WaitUntil(() => registry.GetWorkloadState("web").ProcessId != null);
        var pid = registry.GetWorkloadState("web").ProcessId!.Value;
        Process.GetProcessById(pid).Kill();
        // A different process id shows the workload was started again after the kill.
        await WaitUntil(() => registry.GetWorkloadState("web").ProcessId is int restarted && restarted != pid);

        var client = factory.CreateClientWithKey();
        // Events from the last day, capped at 100 entries.
        var recent = await client.GetFromJsonAsync<List<WorkloadEvent>>("api/diagnostics/events?days=1&maxEvents=100");
        // The per-day route takes the UTC date formatted as yyyy-MM-dd.
        var today = await client.GetFromJsonAsync<List<WorkloadEvent>>($"api/diagnostics/events/{DateTime.UtcNow:yyyy-MM-dd}");
        var badDate = await client.GetAsync("api/diagnostics/events/not-a-date");

        // The kill is logged as a status change whose message ends in Failed.
        Assert.Contains(recent!, e => e.EventType == "StatusChanged" && e.Message.EndsWith("Failed"));
        Assert.Contains(recent!, e => e.EventType == "Restarted" && e.WorkloadId == "web");
        Assert.Contains(today!, e => e.EventType == "Restarted" && e.WorkloadId == "web");
        Assert.Equal(HttpStatusCode.BadRequest, badDate.StatusCode);
    }

    [Fact]
    public async Task A_hub_client_and_an_in_process_observer_follow_a_log_file_through_growth_and_rollover()
    {
        // The Supervisor log folder under CommonApplicationData, where the "supervisor" source
        // reads its files.
        var logs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "DRADEREX Controls", "DRADEREX.Eclipse", "Supervisor", "Logs");
        // A GUID in the name keeps this file apart from real logs and from other test runs.
        var name = $"supervisor-tail-{Guid.NewGuid():N}.log";
        var path = Path.Combine(logs, name);
        using var factory = new SupervisorFactory();
        // Starts the in-memory server before the log file is written.
        factory.CreateClient();
        File.WriteAllText(path, "first\nsecond\n");
        try
        {
            await using var connection = new HubConnectionBuilder()
                .WithUrl(new Uri(factory.Server.BaseAddress, "hubs/logs"), options =>
                {
                    // Long polling works over the TestServer handler, which cannot carry
                    // WebSockets.
                    options.Transports = HttpTransportType.LongPolling;
                    options.HttpMessageHandlerFactory = _ => factory.Server.CreateHandler();
                    // The hub takes the Supervisor key as its access token.
                    options.AccessTokenProvider = () => Task.FromResult<string?>(factory.Key);
                })
                .Build();
            var (hubLines, observedLines, rolledOver) = (new List<string>(), new List<string>(), false);
            // Hub callbacks run on other threads than the test, so each list is locked while it is
            // filled.
            connection.On<LogLinesMessage>("LogLines", m => { lock (hubLines) hubLines.AddRange(m.Lines); });
            connection.On<LogRolloverMessage>("LogRollover", _ => rolledOver = true);
            await connection.StartAsync();

            // Subscribing returns the lines already in the file as its seed.
            var seed = await connection.InvokeAsync<LogSeedMessage?>("Subscribe", "supervisor", name);
            Assert.Equal(["first", "second"], seed!.Lines);
            // A file name not in the source gives a null seed.
            Assert.Null(await connection.InvokeAsync<LogSeedMessage?>("Subscribe", "supervisor", "other.txt"));
            // The upper-case source name must still find the same file as "supervisor".
            await factory.Services.GetRequiredService<LogTailSessionManager>().ObserveAsync("SUPERVISOR", name, new InProcessObserver(
                m => { lock (observedLines) observedLines.AddRange(m.Lines); return Task.CompletedTask; }, _ => Task.CompletedTask));

            // A line appended after subscribing must reach both the hub client and the in-process
            // observer.
            File.AppendAllText(path, "third\n");
            await WaitUntil(() => hubLines.Contains("third") && observedLines.Contains("third"));
            // Truncating the file to empty counts as a rollover and sends LogRollover.
            File.WriteAllText(path, "");
            await WaitUntil(() => rolledOver);
        }
        finally
        {
            // The file sits in a shared folder, so it is deleted even when an assertion fails.
            File.Delete(path);
        }
    }

    [Fact]
    public async Task Test_api_tracks_telemetry_logs_an_exception_and_reports_raygun_off_without_a_key()
    {
        using var factory = new SupervisorFactory();
        var client = factory.CreateClientWithKey();

        var telemetry = await client.GetAsync("api/test/telemetry");
        // The thrown exception comes back as a 500 whose body holds the message passed in.
        var thrown = await client.PostAsync("api/test/throw-exception?message=diagnostics-test", null);
        using var status = JsonDocument.Parse(await client.GetStringAsync("api/test/raygun-status"));

        Assert.Equal(HttpStatusCode.OK, telemetry.StatusCode);
        Assert.Equal(HttpStatusCode.InternalServerError, thrown.StatusCode);
        Assert.Contains("diagnostics-test", await thrown.Content.ReadAsStringAsync());
        // With no Raygun key configured, Raygun is reported as disabled and its NLog target as
        // absent.
        Assert.False(status.RootElement.GetProperty("configuration").GetProperty("isEnabled").GetBoolean());
        Assert.False(status.RootElement.GetProperty("nLogTarget").GetProperty("targetExists").GetBoolean());
    }
}
