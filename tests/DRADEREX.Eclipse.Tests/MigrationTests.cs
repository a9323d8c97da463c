/*
 * Migrates a registered operating-system service into a supervised workload and checks each
 * outcome. A running service is stopped and disabled, its data folder is moved into the workload's
 * folder, and the workload is started in hosted mode. A known service name maps to a server
 * workload. A lack of disk space, or a failed verification, leaves the service, the target and the
 * registry as they were. Each test registers the service with RegisterService, builds a plan with
 * CreateMigrationPlan and runs it with MigrateServicesAsync.
 */
using DRADEREX.Eclipse.Models;
using DRADEREX.Eclipse.Services;
using DRADEREX.Eclipse.Services.Migration;
using DRADEREX.Eclipse.Services.Setup;
using Microsoft.Extensions.DependencyInjection;
using static DRADEREX.Eclipse.Tests.TestWorkloads;

namespace DRADEREX.Eclipse.Tests;

/// <summary>
/// Migrating an Eclipse Pro "RavenDB" service, registered in the service control stand-in with its
/// data folder in its command line (off Windows the detector finds no services, so the tests name it).
/// </summary>
public class MigrationTests
{
    /// <summary>
    /// Shared plan input naming the one service that every migration test registers.
    /// </summary>
    private static readonly ExistingProInstallation ProInstallation = new() { HasProInstallation = true, Services = { new DetectedService { Name = "RavenDB" } } };

    /// <summary>
    /// Registers the service with its command line followed by --DataDir and a fresh data folder,
    /// and returns that folder. Any earlier registration is deleted first so each test starts from
    /// its own.
    /// </summary>
    private static string RegisterService(string root, string commandLine)
    {
        UseServiceControl();
        var data = Directory.CreateDirectory(Path.Combine(root, "pro-data")).FullName;
        RunServiceControl("delete", "RavenDB");
        RunServiceControl("create", "RavenDB", "binPath=", $"{commandLine} --DataDir {data}");
        return data;
    }

    [Fact]
    public async Task Migration_stops_and_disables_the_service_moves_its_data_and_runs_it_as_a_hosted_workload()
    {
        var port = FreePort();
        using var factory = new SupervisorFactory();
        var script = Path.Combine(factory.Root, "raven.sh");
        // The service runs this script with the arguments --DataDir and the folder, so $2 is the
        // data folder and the HTTP server serves its files on the port.
        File.WriteAllText(script, $"#!/bin/sh\nexec python3 -m http.server {port} --bind 127.0.0.1 --directory \"$2\"\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var data = RegisterService(factory.Root, script);
        File.WriteAllText(Path.Combine(data, "Raven.voron.dat"), "documents");
        using (var service = new System.ServiceProcess.ServiceController("RavenDB")) service.Start();
        WriteWorkloads(factory.Root, new { id = "ravendb", name = "RavenDB", type = "RavenDB", updateMode = "Monitor", healthCheck = HttpCheck(port) });
        var registry = factory.Services.GetRequiredService<IWorkloadRegistry>();
        // Migration begins only once the monitored service answers its health check, so it acts on
        // a service that is really serving.
        await WaitUntil(() => registry.GetWorkloadState("ravendb").LastHealthCheck.IsHealthy);

        var plan = await factory.Services.GetRequiredService<IServiceTransitionManager>().CreateMigrationPlan(ProInstallation);
        var phases = new List<string>();
        var result = await factory.Services.GetRequiredService<ISetupInstallationService>().MigrateServicesAsync(plan, new SyncProgress<MigrationProgress>(p => phases.Add(p.Phase)));

        // The first failure's error is the assertion message, so a failed run shows why.
        Assert.True(result.Success, result.FailedMigrations.FirstOrDefault()?.Error);
        var target = Path.Combine(factory.Root, "workloads", "ravendb", "data");
        Assert.Equal(target, Assert.Single(result.SuccessfulMigrations).TargetDataPath);
        Assert.Contains("Verifying data", phases);
        Assert.Contains("DISABLED", RunServiceControl("qc", "RavenDB"));
        Assert.Contains("STOPPED", RunServiceControl("query", "RavenDB"));
        var workload = registry.GetWorkload("ravendb")!;
        // The workload keeps the service's command line, but its --DataDir now points at the
        // target folder.
        Assert.Equal((WorkloadUpdateMode.Hosted, $"--DataDir {target}"), (workload.UpdateMode, workload.Arguments));
        using var client = new HttpClient();
        await WaitUntil(() => registry.GetWorkloadState("ravendb").Status == WorkloadStatus.Running);
        // The HTTP server now serves the target folder, so reading the file back proves its
        // contents were moved there.
        Assert.Equal("documents", await client.GetStringAsync($"http://127.0.0.1:{port}/Raven.voron.dat"));
    }

    [Fact]
    public async Task A_plan_reads_the_Eclipse_Pro_server_service_as_a_server()
    {
        using var factory = new SupervisorFactory();

        var plan = await factory.Services.GetRequiredService<IServiceTransitionManager>().CreateMigrationPlan(
            new ExistingProInstallation { Services = { new DetectedService { Name = "DRADEREXEclipseProServer" } } });

        // Only the service name is given, with HasProInstallation left unset, and the plan still
        // yields the server workload.
        Assert.Equal(("eclipse-server", "Server"), (plan.Workloads[0].WorkloadId, plan.Workloads[0].ServiceConfiguration.ServiceType));
    }

    [Fact]
    public async Task A_plan_whose_target_disk_lacks_room_stops_with_its_message_and_keeps_the_service()
    {
        using var factory = new SupervisorFactory();
        var data = RegisterService(factory.Root, "/bin/true");
        // A 2^40-byte file makes the space check fail before anything is stopped or copied.
        using (var huge = File.Create(Path.Combine(data, "Raven.voron")))
            huge.SetLength(1L << 40);

        var plan = await factory.Services.GetRequiredService<IServiceTransitionManager>().CreateMigrationPlan(ProInstallation);
        var result = await factory.Services.GetRequiredService<ISetupInstallationService>().MigrateServicesAsync(plan);

        Assert.False(result.Success);
        Assert.StartsWith("Insufficient disk space. Need 1.2 TB", Assert.Single(result.FailedMigrations).Error);
        // DEMAND_START means the service was not disabled; the missing target folder and the
        // absent workload show nothing was copied or registered.
        Assert.Contains("DEMAND_START", RunServiceControl("qc", "RavenDB"));
        Assert.False(Directory.Exists(plan.Workloads[0].TargetDataPath));
        Assert.Null(factory.Services.GetRequiredService<IWorkloadRegistry>().GetWorkload("ravendb"));
    }

    [Fact]
    public async Task A_migration_that_fails_verification_keeps_what_its_target_already_held()
    {
        using var factory = new SupervisorFactory();
        var data = RegisterService(factory.Root, "/bin/true");
        File.WriteAllText(Path.Combine(data, "Raven.voron.dat"), "documents");
        var plan = await factory.Services.GetRequiredService<IServiceTransitionManager>().CreateMigrationPlan(ProInstallation);
        // Pre-creating the target with a file of its own makes the migration fail verification,
        // and the test then checks that this file survives.
        var kept = Path.Combine(Directory.CreateDirectory(plan.Workloads[0].TargetDataPath).FullName, "kept.txt");
        File.WriteAllText(kept, "earlier");

        var result = await factory.Services.GetRequiredService<ISetupInstallationService>().MigrateServicesAsync(plan);

        Assert.Equal("Data integrity verification failed", Assert.Single(result.FailedMigrations).Error);
        Assert.Equal("earlier", File.ReadAllText(kept));
    }
}
