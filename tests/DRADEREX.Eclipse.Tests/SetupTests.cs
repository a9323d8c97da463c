/*
 * Walks the setup flow end to end. It detects a classic install from its config file and licence
 * file, and refuses setup without a stored licence. It installs a workload from a local package
 * feed. It extracts the classic package the portal offers and writes its licence files. Tests that
 * repoint AgentConfig.json share one xUnit collection, and the portal tests start the stub portal
 * on a free port.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using DRADEREX.Eclipse.Models;
using DRADEREX.Eclipse.Models.Licensing;
using DRADEREX.Eclipse.Services;
using DRADEREX.Eclipse.Services.Backup;
using DRADEREX.Eclipse.Services.Licensing;
using DRADEREX.Eclipse.Services.Setup;
using DRADEREX.Eclipse.Utilities;
using Microsoft.Extensions.DependencyInjection;
using static DRADEREX.Eclipse.Tests.TestWorkloads;

namespace DRADEREX.Eclipse.Tests;

/// <summary>
/// Joins the collection that owns AgentConfig.json, so no other test in that collection runs at the
/// same time.
/// </summary>
[Collection(ClassicInstall.Name)]
public class SetupTests
{
    [Fact]
    public async Task Detects_the_classic_licence_and_shows_the_portals_refusal()
    {
        var portalPort = FreePort();
        var portalData = Directory.CreateTempSubdirectory("portal-").FullName;
        using var portal = StartServer("dotnet", [Path.Combine(RepositoryRoot(), "stubs", "Portal", "bin", "Debug", "net10.0", "Portal.dll"), "--urls", $"http://127.0.0.1:{portalPort}"],
            new() { ["PORTAL_DATA_DIR"] = portalData }, portalData, $"http://127.0.0.1:{portalPort}/api/versions");
        var folder = Directory.CreateTempSubdirectory("eclipse-").FullName;
        // The folder gets an empty xllink.exe beside the licence file, as a classic install holds.
        File.WriteAllText(Path.Combine(folder, "xllink.exe"), "");
        // Code page 1252 is only available in .NET after registering this provider.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        File.WriteAllText(Path.Combine(folder, "cont.dat"),
            VfpHelpers.Encrypt("V4NAME" + "Société Mills".PadRight(30) + "SERIALNBR" + "SN-1234".PadRight(18) + "MULTIUCODE" + "".PadRight(12)),
            Encoding.GetEncoding(1252));
        using var classic = ClassicInstall.Use(folder);
        using var factory = new SupervisorFactory(new() { ["Supervisor:PortalBaseUrl"] = $"http://127.0.0.1:{portalPort}" });
        var client = factory.CreateClientWithKey();

        var detection = await client.GetFromJsonAsync<JsonElement>("api/license/classic");
        Assert.True(detection.GetProperty("isInstalled").GetBoolean());
        Assert.Equal("Société Mills", detection.GetProperty("license").GetProperty("companyName").GetString());
        Assert.Equal("SN-1234", detection.GetProperty("license").GetProperty("serialNumber").GetString());
        // The page HTML-encodes the accented name, so it is decoded before the search.
        Assert.Contains("Société Mills", WebUtility.HtmlDecode(await client.GetStringAsync("setup/welcome")));
        // The portal refuses the detected licence, and the confirm page shows its message.
        Assert.Contains("Licence refused by the portal stand-in", await client.GetStringAsync("setup/confirm-license"));

        // A key of only whitespace counts as empty: the reply is 400 with the message, and nothing
        // is stored.
        var empty = await client.PostAsJsonAsync("api/license/validate", new { licenseKey = " " });
        Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
        Assert.Equal("Please enter a license key.", (await empty.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("errorMessage").GetString());
        Assert.Null(await factory.Services.GetRequiredService<ILicenseService>().GetStoredLicenseAsync());
    }

    [Fact]
    public async Task Installs_and_starts_the_chosen_workloads_behind_a_stored_licence_then_completes_setup()
    {
        var port = FreePort();
        var feed = Directory.CreateTempSubdirectory("supervisor-feed-").FullName;
        Pack(feed, "DRADEREX.Eclipse.Server", "1.0.0", port, executable: "DRADEREX.Eclipse.Server.exe");
        using var factory = new SupervisorFactory(new() { ["Supervisor:NuGetFeedUrl"] = feed });
        var client = factory.CreateClientWithKey();
        // Before setup completes, the root redirects to the welcome page.
        Assert.EndsWith("/setup/welcome", (await client.GetAsync("/")).RequestMessage!.RequestUri!.AbsolutePath);
        Assert.Contains("Setup Wizard", await client.GetStringAsync("workloads"));

        var setup = new
        {
            workloads = new[] { new { id = "eclipse-server", name = "Eclipse Server", port, enabled = true } },
            metadata = new Dictionary<string, object> { ["StartAfterInstall"] = true }
        };
        // Without a stored licence, setup is refused with 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsJsonAsync("api/license/setup", setup)).StatusCode);

        await factory.Services.GetRequiredService<ILicenseService>().StoreLicenseAsync("PRO-KEY", new LicenseInfo
        {
            SerialNumber = "SN-1",
            SupervisorConfig = new() { Backup = new() { DraderexBackupAvailable = true, DraderexAzureAccountName = "acct", DraderexAzureAccountKey = "a2V5" } }
        });
        // Storing the licence fills the backup credential cache from its supervisor config.
        Assert.Equal("acct", factory.Services.GetRequiredService<IDraderexBackupCredentialCache>().Load()?.AccountName);
        var response = await client.PostAsJsonAsync("api/license/setup", setup);
        // The reply has one property per workload id, each with success and installedVersion.
        var result = (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("eclipse-server");
        Assert.True(result.GetProperty("success").GetBoolean(), result.ToString());
        // 1.0.0 is the version that Pack put in the feed.
        Assert.Equal("1.0.0", result.GetProperty("installedVersion").GetString());
        var registry = factory.Services.GetRequiredService<IWorkloadRegistry>();
        await WaitUntil(() => registry.GetWorkloadState("eclipse-server").Status == WorkloadStatus.Running);

        // Visiting setup/complete ends setup; afterwards the root goes to the workloads page, and
        // the Setup Wizard text is gone.
        await client.GetStringAsync("setup/complete");
        Assert.EndsWith("/workloads", (await client.GetAsync("/")).RequestMessage!.RequestUri!.AbsolutePath);
        Assert.DoesNotContain("Setup Wizard", await client.GetStringAsync("workloads"));
    }

    [Fact]
    public async Task Classic_first_install_extracts_the_portals_package_and_writes_the_licence_files()
    {
        var portalPort = FreePort();
        var portalData = Directory.CreateTempSubdirectory("portal-").FullName;
        var packages = Directory.CreateDirectory(Path.Combine(portalData, "packages", "EclipseClassic")).FullName;
        using (var zip = ZipFile.Open(Path.Combine(packages, "EclipseClassic.5.3.2.zip"), ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("xllink.exe").Open()))
            writer.Write("xllink");
        // versions.json tells the portal which classic version is latest and where its zip is, and
        // the same portal serves that zip.
        File.WriteAllText(Path.Combine(portalData, "versions.json"), JsonSerializer.Serialize(new
        {
            eclipseClassic = new { latest = new { version = "5.3.2", packageUrl = $"http://127.0.0.1:{portalPort}/packages/EclipseClassic/EclipseClassic.5.3.2.zip" } }
        }));
        using var portal = StartServer("dotnet", [Path.Combine(RepositoryRoot(), "stubs", "Portal", "bin", "Debug", "net10.0", "Portal.dll"), "--urls", $"http://127.0.0.1:{portalPort}"],
            new() { ["PORTAL_DATA_DIR"] = portalData }, portalData, $"http://127.0.0.1:{portalPort}/api/versions");
        using var factory = new SupervisorFactory(new() { ["Supervisor:PortalBaseUrl"] = $"http://127.0.0.1:{portalPort}" });
        var phases = new List<string>();
        // The installer's fixed C:\eclipse paths are relative names here, in the working folder.
        try
        {
            await factory.Services.GetRequiredService<IClassicInstallerService>().ApplyInitialUpdateAsync(
                new LicenseInfo { CompanyName = "Société Mills", SerialNumber = "SN-77" }, new SyncProgress<ClassicInstallProgress>(p => phases.Add(p.Phase)));

            Assert.Equal("xllink", File.ReadAllText(Path.Combine(@"C:\eclipse\", "xllink.exe")));
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var (parsed, contDat) = VfpHelpers.TryParse(File.ReadAllText(@"C:\eclipse\cont.dat", Encoding.GetEncoding(1252)));
            Assert.True(parsed);
            // The fields are fixed-width, so they are trimmed before comparing.
            Assert.Equal(("Société Mills", "SN-77"), (contDat!.V4Name.Trim(), contDat.SerialNumber.Trim()));
            // xlwin.ini stores the serial, encrypted the same way, under CurSKey.
            Assert.Contains("CurSKey =" + VfpHelpers.Encrypt("SN-77"), File.ReadAllText(@"C:\eclipse\xlwin.ini"));
            // Progress can report a phase more than once, so only distinct phases are compared, in
            // order of first report.
            Assert.Equal(["Downloading", "Extracting", "WritingLicense", "Done"], phases.Distinct());
        }
        finally
        {
            // Off Windows the backslashes are part of the names. The extracted file sits in a
            // folder named C:\eclipse\, while cont.dat and xlwin.ini are separate files whose
            // names start with it, so each is removed.
            if (Directory.Exists(@"C:\eclipse\")) Directory.Delete(@"C:\eclipse\", true);
            File.Delete(@"C:\eclipse\cont.dat");
            File.Delete(@"C:\eclipse\xlwin.ini");
        }
    }
}

/// <summary>
/// The Eclipse Classic install that AgentConfig.json names on this machine: tests that point it
/// at a folder of their own run one at a time and put the file back afterwards.
/// </summary>
[CollectionDefinition(Name)]
public class ClassicInstall
{
    public const string Name = "Classic install";

    /// <summary>
    /// Machine-wide config file that is read to find the classic install folder.
    /// </summary>
    private static readonly string AgentConfigPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "DRADEREX Controls", "DRADEREX.Eclipse.Agent", "AgentConfig.json");

    /// <summary>
    /// Points AgentConfig.json at <paramref name="folder"/>; disposing restores the previous file.
    /// </summary>
    public static IDisposable Use(string folder) =>
        ReplaceMachineFile(AgentConfigPath, new { EclipseDirectory = folder });
}
