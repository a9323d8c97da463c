using DRADEREX.Eclipse.Models;
using DRADEREX.Eclipse.Services;
using DRADEREX.Eclipse.Updates;
using Microsoft.Extensions.DependencyInjection;
using static DRADEREX.Eclipse.Tests.TestWorkloads;

namespace DRADEREX.Eclipse.Tests;

public class UpdateTests
{
    private static SupervisorFactory CreateFactory(out string feed)
    {
        var root = Directory.CreateTempSubdirectory("supervisor-feed-").FullName;
        feed = root;
        return new SupervisorFactory(new()
        {
            ["Supervisor:NuGetFeedUrl"] = root,
            ["Supervisor:UpdateVerification:RollbackAfterStart"] = "true",
            ["Supervisor:UpdateVerification:StartVerificationTimeoutSeconds"] = "10",
            ["Supervisor:UpdateVerification:StartRetryAttempts"] = "0",
        });
    }

    private static object Hosted(string id, int port, params string[] dependsOn) => new
    {
        id,
        updateMode = "Hosted",
        executablePath = "run.sh",
        packageSource = new { provider = "Feed", packageId = "demo." + id },
        dependsOn,
        healthCheck = HttpCheck(port)
    };

    [Fact]
    public async Task Installs_updates_and_rolls_back_a_version_that_fails_its_health_check()
    {
        var port = FreePort();
        using var factory = CreateFactory(out var feed);
        Pack(feed, "demo.web", "1.0.0", port);
        Pack(feed, "demo.web", "1.1.0", port);
        WriteWorkloads(factory.Root, Hosted("web", port), new { id = "mon", updateMode = "Monitor", packageSource = new { packageId = "demo.web" } });
        var updates = factory.Services.GetRequiredService<IWorkloadUpdateService>();
        var registry = factory.Services.GetRequiredService<IWorkloadRegistry>();
        await WaitUntil(() => registry.GetWorkload("web") != null);

        var first = await updates.UpdateWorkloadAsync("web");
        Assert.True(first.Success, first.ErrorMessage);
        Assert.Equal("1.1.0", registry.GetWorkloadState("web").Version);
        Assert.False((await updates.CheckForUpdateAsync("web"))!.UpdateAvailable);

        Pack(feed, "demo.web", "1.2.0", port, broken: true);
        var check = await updates.CheckForUpdateAsync("web");
        Assert.Equal("1.2.0", check!.AvailableVersion);
        var broken = await updates.UpdateWorkloadAsync("web");

        Assert.False(broken.Success);
        Assert.Equal("1.1.0", registry.GetWorkloadState("web").Version);
        await WaitUntil(() => registry.GetWorkloadState("web").Status == WorkloadStatus.Running);
        var monitored = await updates.UpdateWorkloadAsync("mon");
        Assert.Contains("Monitor mode", monitored.ErrorMessage);
    }

    [Fact]
    public async Task Updates_all_in_dependency_order()
    {
        var (webPort, apiPort) = (FreePort(), FreePort());
        using var factory = CreateFactory(out var feed);
        foreach (var version in new[] { "1.0.0", "1.1.0" })
        {
            Pack(feed, "demo.web", version, webPort);
            Pack(feed, "demo.api", version, apiPort, dependsOn: "web");
        }

        WriteWorkloads(factory.Root, Hosted("api", apiPort, "web"), Hosted("web", webPort));
        var registry = factory.Services.GetRequiredService<IWorkloadRegistry>();
        await WaitUntil(() => registry.GetWorkload("web") != null);
        var order = new List<string>();

        var results = await factory.Services.GetRequiredService<IWorkloadUpdateService>().UpdateMultipleInPlaceAsync(
            CancellationToken.None, new SyncProgress(p => { if (p.Status == UpdateStatus.Completed) order.Add(p.WorkloadId); }));

        Assert.All(results.Values, r => Assert.True(r.Success, r.ErrorMessage));
        Assert.Equal(["web", "api"], order);
        Assert.Equal("1.1.0", registry.GetWorkloadState("api").Version);
        await WaitUntil(() => registry.GetWorkloadState("api").Status == WorkloadStatus.Running);
    }

    private sealed class SyncProgress(Action<(string WorkloadId, UpdateStatus Status)> report) : IProgress<(string WorkloadId, UpdateStatus Status)>
    {
        public void Report((string WorkloadId, UpdateStatus Status) value) => report(value);
    }
}
