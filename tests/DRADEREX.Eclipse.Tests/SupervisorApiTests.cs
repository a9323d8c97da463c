/*
 * Exercises the supervisor's HTTP API end to end through an authenticated test client. The first
 * test reads the configuration, saves and validates the update channel, then sets, rejects and
 * clears the recovery pause. It also checks that the demo endpoints answer 404 when the demo is
 * not enabled in the configuration. The second test turns the demo on, publishes a package to a
 * local feed, and waits for the demo recycle to reach the Running phase.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using DRADEREX.Eclipse.Services.Demo;
using static DRADEREX.Eclipse.Tests.TestWorkloads;

namespace DRADEREX.Eclipse.Tests;

public class SupervisorApiTests
{
    [Fact]
    public async Task Reads_config_saves_the_channel_and_sets_and_clears_the_recovery_pause()
    {
        using var factory = new SupervisorFactory();
        var client = factory.CreateClientWithKey();

        var config = await client.GetFromJsonAsync<JsonElement>("api/supervisor/config");
        // The workloads directory is reported as the "workloads" folder under the factory's
        // temporary root.
        Assert.Equal(Path.Combine(factory.Root, "workloads"), config.GetProperty("workloadsDirectory").GetString());
        try
        {
            // A full ref such as "refs/heads/main" is accepted and echoed back as the short branch
            // name "main".
            var saved = await client.PutAsJsonAsync("api/supervisor/channel", new { channel = "refs/heads/main" });
            Assert.Equal("main", (await saved.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("channel").GetString());
            // The saved channel is polled rather than asserted at once, so the read-back does not
            // depend on when the save becomes visible.
            await WaitUntil(() => client.GetFromJsonAsync<JsonElement>("api/supervisor/channel").Result.GetProperty("channel").GetString() == "main", 10);
            var branch = await client.PutAsJsonAsync("api/supervisor/channel", new { channel = "feature/x" });
            Assert.Equal("feature/x", (await branch.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("channel").GetString());
            // A name with spaces and "!" is not a valid branch name and is rejected with 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await client.PutAsJsonAsync("api/supervisor/channel", new { channel = "not a branch!" })).StatusCode);
        }
        finally
        {
            // Runs in finally so the channel is set back to "production" even when an assertion
            // above fails.
            await client.PutAsJsonAsync("api/supervisor/channel", new { channel = "production" });
        }

        var until = DateTime.UtcNow.AddHours(1);
        await client.PutAsJsonAsync("api/supervisor/recovery-pause", new { isPaused = true, pausedUntil = until, reason = "maintenance" });
        var paused = await client.GetFromJsonAsync<JsonElement>("api/supervisor/recovery-pause");
        Assert.True(paused.GetProperty("isPaused").GetBoolean());
        Assert.Equal("maintenance", paused.GetProperty("reason").GetString());
        // A pause whose end lies in the past is rejected, and the earlier pause stays in place
        // until the DELETE below.
        Assert.Equal(HttpStatusCode.BadRequest,
            (await client.PutAsJsonAsync("api/supervisor/recovery-pause", new { isPaused = true, pausedUntil = DateTime.UtcNow.AddHours(-1) })).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync("api/supervisor/recovery-pause")).StatusCode);
        Assert.False((await client.GetFromJsonAsync<JsonElement>("api/supervisor/recovery-pause")).GetProperty("isPaused").GetBoolean());

        // This factory sets no Supervisor:Demo:Enabled, so both demo routes must be absent.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("api/supervisor/demo/status")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsync("api/supervisor/demo/recycle", null)).StatusCode);
    }

    [Fact]
    public async Task Demo_recycle_installs_the_workloads_and_reaches_running()
    {
        var port = FreePort();
        var feed = Directory.CreateTempSubdirectory("supervisor-feed-").FullName;
        Pack(feed, "demo.web", "1.0.0", port);
        using var factory = new SupervisorFactory(new()
        {
            ["Supervisor:Demo:Enabled"] = "true",
            ["Supervisor:NuGetFeedUrl"] = feed
        });
        WriteWorkloads(factory.Root, new
        {
            id = "web", updateMode = "Hosted", executablePath = "run.sh",
            packageSource = new { packageId = "demo.web" }, healthCheck = HttpCheck(port)
        });
        var client = factory.CreateClientWithKey();

        // 202 Accepted means the recycle keeps running after the response, which is why the phase
        // is polled below.
        Assert.Equal(HttpStatusCode.Accepted, (await client.PostAsync("api/supervisor/demo/recycle", null)).StatusCode);

        await WaitUntil(() => client.GetFromJsonAsync<JsonElement>("api/supervisor/demo/status").Result
            .GetProperty("phase").GetString() == nameof(DemoPhase.Running), 60);
        // Only one workload is configured, so index 0 is "web". After installation it should
        // report 1.0.0 and a healthy last check.
        var workload = (await client.GetFromJsonAsync<JsonElement>("api/workloads"))[0].GetProperty("state");
        Assert.Equal("1.0.0", workload.GetProperty("version").GetString());
        Assert.True(workload.GetProperty("lastHealthCheck").GetProperty("isHealthy").GetBoolean());
    }
}
