/*
 * Drives IWorkloadUpdateService against packages that the test builds into a temporary feed or a
 * stub portal. The tests cover installing, cancelling, rolling back, batch updates in dependency
 * order, re-pointing services, redeploying, adopting an externally installed version, and
 * rendering release notes. Each test writes a workloads file under the factory root and waits for
 * the registry to load it before calling the service. Results are then checked through the
 * registry state, the installation manager, the service-control output and process ids.
 */
using System.Diagnostics;
using System.Text.Json;
using DRADEREX.Eclipse.Models;
using DRADEREX.Eclipse.Services;
using DRADEREX.Eclipse.Updates;
using Microsoft.Extensions.DependencyInjection;
using static DRADEREX.Eclipse.Tests.TestWorkloads;

namespace DRADEREX.Eclipse.Tests;

public class UpdateTests
{
    /// <summary>
    /// Every test gets its own temporary feed directory. Rollback-after-start is on and start
    /// retries are 0, so a version that fails verification is rolled back after one attempt.
    /// portalUrl stays null unless a test runs the stub portal.
    /// </summary>
    private static SupervisorFactory CreateFactory(out string feed, string? portalUrl = null)
    {
        var root = Directory.CreateTempSubdirectory("supervisor-feed-").FullName;
        feed = root;
        return new SupervisorFactory(new()
        {
            ["Supervisor:NuGetFeedUrl"] = root,
            ["Supervisor:PortalBaseUrl"] = portalUrl,
            ["Supervisor:UpdateVerification:RollbackAfterStart"] = "true",
            ["Supervisor:UpdateVerification:StartVerificationTimeoutSeconds"] = "10",
            ["Supervisor:UpdateVerification:StartRetryAttempts"] = "0",
        });
    }

    /// <summary>
    /// Builds a Hosted workload whose package id is "demo." plus the id, so Hosted("web", p) pulls
    /// "demo.web" from the feed and health-checks port p.
    /// </summary>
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
        // "mon" uses the same package in Monitor mode, so the test can show below that an update
        // request for it is refused.
        WriteWorkloads(factory.Root, Hosted("web", port), new { id = "mon", updateMode = "Monitor", packageSource = new { packageId = "demo.web" } });
        var updates = factory.Services.GetRequiredService<IWorkloadUpdateService>();
        var registry = factory.Services.GetRequiredService<IWorkloadRegistry>();
        await WaitUntil(() => registry.GetWorkload("web") != null);

        // Both 1.0.0 and 1.1.0 are in the feed, and the update goes straight to the highest,
        // 1.1.0. The following check then reports nothing newer.
        var first = await updates.UpdateWorkloadAsync("web");
        Assert.True(first.Success, first.ErrorMessage);
        Assert.Equal("1.1.0", registry.GetWorkloadState("web").Version);
        Assert.False((await updates.CheckForUpdateAsync("web"))!.UpdateAvailable);

        Pack(feed, "demo.web", "1.2.0", port, broken: true);
        var check = await updates.CheckForUpdateAsync("web");
        Assert.Equal("1.2.0", check!.AvailableVersion);
        using var cancel = new CancellationTokenSource();
        // The progress callback cancels as soon as Installing is reported. The update must fail,
        // and the workload must return to Running on 1.1.0.
        var cancelled = await updates.UpdateWorkloadAsync("web", new SyncProgress<WorkloadUpdateProgress>(p =>
        {
            if (p.Status == UpdateStatus.Installing) cancel.Cancel();
        }), cancel.Token);
        Assert.False(cancelled.Success);
        await WaitUntil(() => registry.GetWorkloadState("web").Status == WorkloadStatus.Running);
        Assert.Equal("1.1.0", registry.GetWorkloadState("web").Version);
        // 1.2.0 was packed as broken, so it fails verification and is rolled back to 1.1.0.
        var broken = await updates.UpdateWorkloadAsync("web");

        Assert.False(broken.Success);
        Assert.Equal("1.1.0", registry.GetWorkloadState("web").Version);
        await WaitUntil(() => registry.GetWorkloadState("web").Status == WorkloadStatus.Running);
        var monitored = await updates.UpdateWorkloadAsync("mon");
        // Monitor-mode workloads are never updated; the refusal message names the mode.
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

        // "api" is listed before "web" in the file, so the completion order checked below reflects
        // the dependency and not the file order.
        WriteWorkloads(factory.Root, Hosted("api", apiPort, "web"), Hosted("web", webPort),
            new { id = "mon", updateMode = "Monitor", packageSource = new { packageId = "demo.web" } });
        var registry = factory.Services.GetRequiredService<IWorkloadRegistry>();
        await WaitUntil(() => registry.GetWorkload("web") != null);
        var order = new List<string>();

        var results = await factory.Services.GetRequiredService<IWorkloadUpdateService>().UpdateMultipleInPlaceAsync(
            CancellationToken.None, new SyncProgress<(string WorkloadId, UpdateStatus Status)>(p => { if (p.Status == UpdateStatus.Completed) order.Add(p.WorkloadId); }));

        Assert.All(results.Values, r => Assert.True(r.Success, r.ErrorMessage));
        Assert.Equal(["web", "api"], order);
        // The Monitor workload is left out of the batch entirely, not reported as a failure.
        Assert.DoesNotContain("mon", results.Keys);
        Assert.Equal("1.1.0", registry.GetWorkloadState("api").Version);
        await WaitUntil(() => registry.GetWorkloadState("api").Status == WorkloadStatus.Running);
    }

    [Fact]
    public async Task Updates_a_service_and_points_it_at_the_new_version()
    {
        var port = FreePort();
        // An eight-character random suffix keeps the service name unique for each run.
        var serviceName = "test-server-" + Guid.NewGuid().ToString("N")[..8];
        using var factory = CreateFactory(out var feed);
        UseServiceControl();
        Pack(feed, "demo.server", "1.1.0", port, executable: "DRADEREX.Eclipse.Server.exe");
        // The starting install is a script outside any versions folder. After the update, the
        // service's binary path must point into versions/1.1.0 instead.
        var installed = Path.Combine(factory.Root, "server-1.0.0.sh");
        File.WriteAllText(installed, $"#!/bin/sh\nexec python3 -m http.server {port} --bind 127.0.0.1\n");
        File.SetUnixFileMode(installed, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        RunServiceControl("create", serviceName, "binPath=", installed);
        WriteWorkloads(factory.Root, new
        {
            id = "server", type = "EclipseServer", updateMode = "Managed", serviceName,
            packageSource = new { packageId = "demo.server" }, healthCheck = HttpCheck(port)
        });
        var registry = factory.Services.GetRequiredService<IWorkloadRegistry>();
        // Waiting for a healthy check ensures the old script is serving before the update replaces
        // it.
        await WaitUntil(() => registry.GetWorkloadState("server").LastHealthCheck.IsHealthy);

        var result = await factory.Services.GetRequiredService<IWorkloadUpdateService>().UpdateWorkloadAsync("server");

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Contains(Path.Combine("versions", "1.1.0", "DRADEREX.Eclipse.Server.exe"), RunServiceControl("qc", serviceName));
        Assert.Contains("RUNNING", RunServiceControl("query", serviceName));
    }

    [Fact]
    public async Task Redeploys_the_installed_version()
    {
        var port = FreePort();
        using var factory = CreateFactory(out var feed);
        // The workload has no packageSource, and the package is published under this id.
        Pack(feed, "DRADEREX.Eclipse.Agent", "1.0.0", port, executable: "DRADEREX.Eclipse.Agent.exe");
        WriteWorkloads(factory.Root, new { id = "agent", type = "EclipseAgent", updateMode = "Hosted", executablePath = "DRADEREX.Eclipse.Agent.exe", healthCheck = HttpCheck(port) });
        var updates = factory.Services.GetRequiredService<IWorkloadUpdateService>();
        var registry = factory.Services.GetRequiredService<IWorkloadRegistry>();
        await WaitUntil(() => registry.GetWorkload("agent") != null);
        Assert.True((await updates.UpdateWorkloadAsync("agent")).Success);
        // The process id is saved so the redeploy can be shown to start a new process on the same
        // version.
        var pid = registry.GetWorkloadState("agent").ProcessId;

        var result = await updates.ForceRedeployAsync("agent");

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal("1.0.0", result.NewVersion);
        Assert.NotEqual(pid, registry.GetWorkloadState("agent").ProcessId);
    }

    [Fact]
    public async Task Adopts_the_version_a_monitored_service_runs()
    {
        var port = FreePort();
        var serviceName = "test-adopt-" + Guid.NewGuid().ToString("N")[..8];
        using var factory = CreateFactory(out var feed);
        UseServiceControl();
        Pack(feed, "DRADEREX.Eclipse.Server", "2.0.0", port, executable: "DRADEREX.Eclipse.Server.exe");
        var installed = Path.Combine(factory.Root, "server.sh");
        File.WriteAllText(installed, $"#!/bin/sh\nexec python3 -m http.server {port} --bind 127.0.0.1\n");
        File.SetUnixFileMode(installed, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // The File version detection reads this file, which tells the supervisor that the running
        // service is at 2.0.0.
        File.WriteAllText(Path.Combine(factory.Root, "version.txt"), "2.0.0");
        RunServiceControl("create", serviceName, "binPath=", installed);
        WriteWorkloads(factory.Root, new
        {
            id = "server", type = "EclipseServer", updateMode = "Monitor", serviceName, healthCheck = HttpCheck(port),
            versionDetection = new { type = "File", filePath = Path.Combine(factory.Root, "version.txt") }
        });
        var registry = factory.Services.GetRequiredService<IWorkloadRegistry>();
        await WaitUntil(() => registry.GetWorkload("server") != null);

        // Adoption must point the service at the feed's 2.0.0 package under versions/2.0.0 and
        // record 2.0.0 as the workload's version.
        var result = await factory.Services.GetRequiredService<IWorkloadUpdateService>().AdoptCurrentVersionAsync("server");

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Contains(Path.Combine("versions", "2.0.0", "DRADEREX.Eclipse.Server.exe"), RunServiceControl("qc", serviceName));
        Assert.Equal("2.0.0", registry.GetWorkloadState("server").Version);
    }

    [Fact]
    public async Task A_batch_that_fails_its_health_check_rolls_back_an_installed_disabled_workload()
    {
        var (port, offPort) = (FreePort(), FreePort());
        using var factory = CreateFactory(out var feed);
        Pack(feed, "demo.web", "1.1.0", port);
        Pack(feed, "demo.off", "1.1.0", offPort);
        // Pack returns the package path, which is installed and activated directly as 1.0.0 for
        // the disabled workload "off".
        var installed = Pack(Path.Combine(factory.Root, "installed"), "demo.off", "1.0.0", offPort);
        WriteWorkloads(factory.Root,
            new { id = "web", updateMode = "Hosted", executablePath = "run.sh", enableAutoRestart = false, packageSource = new { packageId = "demo.web" }, healthCheck = HttpCheck(port) },
            new { id = "off", enabled = false, updateMode = "Hosted", executablePath = "run.sh", dependsOn = new[] { "web" }, packageSource = new { packageId = "demo.off" } });
        var registry = factory.Services.GetRequiredService<IWorkloadRegistry>();
        await WaitUntil(() => registry.GetWorkload("off") != null);
        var installs = factory.Services.GetRequiredService<IVersionedInstallationManager>();
        await installs.InstallVersionAsync("off", "1.0.0", installed);
        await installs.ActivateNextVersionAsync("off");

        // The task is not awaited yet, so the test can break "web" while the batch is still
        // running.
        var batch = factory.Services.GetRequiredService<IWorkloadUpdateService>().UpdateMultipleInPlaceAsync(CancellationToken.None);
        // off is installed after web has started and been ready; from then on web fails.
        await WaitUntil(() => Directory.Exists(Path.Combine(factory.Root, "workloads", "off", "versions", "1.1.0")));
        // With auto-restart off, overwriting the current script to exit 3 and killing the process
        // leaves "web" unable to pass its health check.
        File.WriteAllText(Path.Combine(factory.Root, "workloads", "web", "current", "run.sh"), "#!/bin/sh\nexit 3\n");
        Process.GetProcessById(registry.GetWorkloadState("web").ProcessId!.Value).Kill();
        var results = await batch;

        Assert.False(results["web"].Success);
        // The batch failure also rolls back "off", even though it is disabled. Both the registry
        // and the installation manager must report 1.0.0 again.
        Assert.False(results["off"].Success, "off was rolled back");
        Assert.Equal("1.0.0", registry.GetWorkloadState("off").Version);
        Assert.Equal("1.0.0", await installs.GetCurrentVersionAsync("off"));
    }

    [Fact]
    public async Task Detects_no_version_in_a_binary_that_its_pattern_does_not_match()
    {
        using var factory = CreateFactory(out _);
        var binary = Path.Combine(factory.Root, "server.exe");
        // The file starts like a binary but contains no text matching the pattern, so detection
        // must return null rather than a guessed version.
        File.WriteAllText(binary, "MZ binary without a version text");
        var workload = new WorkloadDefinition
        {
            Id = "server", UpdateMode = WorkloadUpdateMode.Monitor,
            VersionDetection = new() { Type = VersionDetectionType.File, FilePath = binary, VersionPattern = @"Version (\d+\.\d+\.\d+)" }
        };

        Assert.Null(await factory.Services.GetRequiredService<IExternalVersionDetector>().DetectVersionAsync(workload));
    }

    [Fact]
    public async Task Installs_a_portal_package_and_shows_its_release_notes()
    {
        var (port, portalPort) = (FreePort(), FreePort());
        var portalData = Directory.CreateTempSubdirectory("portal-").FullName;
        // The stub portal is given packages under packages/<id> and release notes as a JSON array
        // in release-notes/<id>.json.
        Pack(Path.Combine(portalData, "packages", "demo-sim"), "demo-sim", "1.1.0", port);
        Directory.CreateDirectory(Path.Combine(portalData, "release-notes"));
        File.WriteAllText(Path.Combine(portalData, "release-notes", "demo-sim.json"), JsonSerializer.Serialize(new[]
        {
            new { releaseDate = "2026-12-01", softwareVersion = "1.1.0", releaseNotesMarkdown = "Faster **replay**" }
        }));
        using var portal = StartServer("dotnet", [Path.Combine(RepositoryRoot(), "stubs", "Portal", "bin", "Debug", "net10.0", "Portal.dll"), "--urls", $"http://127.0.0.1:{portalPort}"],
            new() { ["PORTAL_DATA_DIR"] = portalData }, portalData, $"http://127.0.0.1:{portalPort}/api/versions");
        // Setting the portal base URL lets the "Portal" provider of the "sim" workload resolve
        // packages from the stub.
        using var factory = CreateFactory(out _, $"http://127.0.0.1:{portalPort}");
        WriteWorkloads(factory.Root, new
        {
            id = "sim", updateMode = "Hosted", executablePath = "run.sh",
            packageSource = new { provider = "Portal", packageId = "demo-sim" }, healthCheck = HttpCheck(port)
        });
        var registry = factory.Services.GetRequiredService<IWorkloadRegistry>();
        await WaitUntil(() => registry.GetWorkload("sim") != null);

        var result = await factory.Services.GetRequiredService<IWorkloadUpdateService>().UpdateWorkloadAsync("sim");
        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal("1.1.0", registry.GetWorkloadState("sim").Version);

        // The recorded version is set back to 1.0.0, so 1.1.0 is again a release above the current
        // one. The workloads page must then render its markdown notes as HTML.
        await factory.Services.GetRequiredService<IWorkloadRegistry>().UpdateWorkloadStateAsync("sim", s => s.Version = "1.0.0");
        var page = await factory.CreateClient().GetStringAsync("workloads");
        Assert.Contains("Faster <strong>replay</strong>", page);
    }
}
