using DRADEREX.Eclipse.Models;
using DRADEREX.Eclipse.Models.Licensing;
using DRADEREX.Eclipse.Services;
using DRADEREX.Eclipse.Services.Licensing;
using DRADEREX.Eclipse.Services.Workloads;
using DRADEREX.Eclipse.Updates;
using Microsoft.Extensions.DependencyInjection;
using static DRADEREX.Eclipse.Tests.TestWorkloads;

namespace DRADEREX.Eclipse.Tests;

public class AddOnTests
{
    [Fact]
    public async Task An_add_on_the_licence_allows_is_offered_installed_configured_and_started_and_flagged_once_it_no_longer_does()
    {
        var (serverPort, addOnPort, portalPort) = (FreePort(), FreePort(), FreePort());
        var portalData = Directory.CreateTempSubdirectory("portal-").FullName;
        // Puts a device-simulator 1.0.0 package in the portal's packages folder and passes it
        // addOnPort and its executable name.
        Pack(Path.Combine(portalData, "packages", "device-simulator"), "device-simulator", "1.0.0", addOnPort, executable: "DeviceSimulator.Cli.exe");
        using var portal = StartServer("dotnet", [Path.Combine(RepositoryRoot(), "stubs", "Portal", "bin", "Debug", "net10.0", "Portal.dll"), "--urls", $"http://127.0.0.1:{portalPort}"],
            new() { ["PORTAL_DATA_DIR"] = portalData }, portalData, $"http://127.0.0.1:{portalPort}/api/versions");
        using var factory = new SupervisorFactory(new() { ["Supervisor:PortalBaseUrl"] = $"http://127.0.0.1:{portalPort}" });
        // A hosted eclipse-server that python's http.server stands in for, with a health check on
        // serverPort.
        WriteWorkloads(factory.Root, new
        {
            id = "eclipse-server", updateMode = "Hosted", executablePath = "/usr/bin/python3",
            arguments = $"-m http.server {serverPort} --bind 127.0.0.1", healthCheck = HttpCheck(serverPort)
        });
        var registry = factory.Services.GetRequiredService<IWorkloadRegistry>();
        var licenses = factory.Services.GetRequiredService<ILicenseService>();
        var addOns = factory.Services.GetRequiredService<IAdditionalWorkloadService>();
        var page = factory.CreateClient();
        // This licence enables no workloads, so the add-on must stay off the page and InstallAsync
        // must refuse it.
        await licenses.StoreLicenseAsync("PRO-KEY", new LicenseInfo { SerialNumber = "SN-1" });
        Assert.DoesNotContain("Device Simulator", await page.GetStringAsync("workloads"));
        Assert.Contains("not licensed", (await addOns.InstallAsync("device-simulator")).ErrorMessage);

        // The same serial number with device-simulator enabled turns the refusal into an offer.
        await licenses.UpdateLicenseInfoAsync(new LicenseInfo { SerialNumber = "SN-1", EnabledWorkloads = { ["device-simulator"] = true } });
        Assert.Contains("Device Simulator", await page.GetStringAsync("workloads"));
        var statuses = new List<UpdateStatus>();
        // SyncProgress records each reported status as it arrives, so the list can show that a
        // Downloading step took place.
        var installed = await addOns.InstallAsync("device-simulator", new SyncProgress<WorkloadUpdateProgress>(p => statuses.Add(p.Status)));
        Assert.True(installed.Success, installed.ErrorMessage);
        Assert.Contains(UpdateStatus.Downloading, statuses);
        // The padding around --replay checks that ConfigureAsync trims the arguments, as the
        // assertion below expects.
        await addOns.ConfigureAsync("device-simulator", " --replay ", enabled: true);
        // The add-on is started only after the hosted server reports a healthy check.
        await WaitUntil(() => registry.GetWorkloadState("eclipse-server").LastHealthCheck.IsHealthy);
        await factory.Services.GetRequiredService<ISupervisorService>().StartWorkloadAsync("device-simulator");
        Assert.Equal("--replay", registry.GetWorkload("device-simulator")!.Arguments);
        await WaitUntil(() => registry.GetWorkloadState("device-simulator").Status == WorkloadStatus.Running);

        // Leaving EnabledWorkloads empty withdraws the add-on, and the page must now mark it "Not
        // licensed".
        await licenses.UpdateLicenseInfoAsync(new LicenseInfo { SerialNumber = "SN-1" });
        Assert.Contains("Not licensed", await page.GetStringAsync("workloads"));
    }
}
