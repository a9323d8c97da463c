using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Reflection.Emit;
using System.Text.Json;
using DRADEREX.Eclipse.ClassicUpdateHelper;
using DRADEREX.Eclipse.Models;
using DRADEREX.Eclipse.Services;
using DRADEREX.Eclipse.Services.Licensing;
using DRADEREX.Eclipse.Updates;
using Microsoft.Extensions.DependencyInjection;
using static DRADEREX.Eclipse.Tests.TestWorkloads;

namespace DRADEREX.Eclipse.Tests;

/// <summary>
/// Eclipse Classic updates: a Classic folder at 5.3.1, a 5.3.2 package on the portal stand-in, the
/// Classic Supervisor stand-in watching the folder, and the Supervisor with a Classic workload.
/// </summary>
[Collection(ClassicInstall.Name)]
public sealed class ClassicUpdateTests : IDisposable
{
    /// <summary>
    /// Every file of a test lives under this folder, and Dispose deletes it.
    /// </summary>
    private readonly string _work = Directory.CreateTempSubdirectory("classic-test-").FullName;
    private readonly string _classic;
    private readonly IDisposable _portal;
    private readonly IDisposable _classicSupervisor;
    private readonly SupervisorFactory _factory;

    public ClassicUpdateTests()
    {
        _classic = Directory.CreateDirectory(Path.Combine(_work, "eclipse")).FullName;
        // The installed Classic reports 5.3.1 through the file version InstalledVersion reads.
        WriteXllink(Path.Combine(_classic, "xllink.exe"), "5.3.1");
        var packages = Directory.CreateDirectory(Path.Combine(_work, "portal", "packages", "EclipseClassic")).FullName;
        // The 5.3.2 xllink.exe is built outside the Classic folder and only zipped into the portal
        // package.
        WriteXllink(Path.Combine(_work, "xllink.exe"), "5.3.2");
        using (var zip = ZipFile.Open(Path.Combine(packages, "EclipseClassic.5.3.2.zip"), ZipArchiveMode.Create))
            zip.CreateEntryFromFile(Path.Combine(_work, "xllink.exe"), "xllink.exe");
        // The port is chosen before the portal starts so its URL can already be written into
        // versions.json as the packageUrl.
        var portalUrl = $"http://127.0.0.1:{FreePort()}";
        File.WriteAllText(Path.Combine(_work, "portal", "versions.json"), JsonSerializer.Serialize(new
        {
            eclipseClassic = new { latest = new { version = "5.3.2", packageUrl = $"{portalUrl}/packages/EclipseClassic/EclipseClassic.5.3.2.zip" } }
        }));
        _portal = StartServer("dotnet", [Path.Combine(RepositoryRoot(), "stubs", "Portal", "bin", "Debug", "net10.0", "Portal.dll"), "--urls", portalUrl],
            new() { ["PORTAL_DATA_DIR"] = Path.Combine(_work, "portal") }, _work, $"{portalUrl}/api/versions");
        // Gets the folder to watch as its argument, and a null ready URL means nothing is waited
        // on.
        _classicSupervisor = StartServer("dotnet", [Path.Combine(RepositoryRoot(), "stubs", "ClassicSupervisor", "bin", "Debug", "net10.0", "ClassicSupervisor.dll"), _classic],
            new(), _work, null);

        _factory = new SupervisorFactory(new()
        {
            ["Supervisor:PortalBaseUrl"] = portalUrl,
            ["Supervisor:ClassicUpdateHelperPath"] = Path.Combine(RepositoryRoot(), "src", "DRADEREX.Eclipse.ClassicUpdateHelper", "bin", "Debug", "net10.0", "DRADEREX.Eclipse.ClassicUpdateHelper"),
        });
        // Disabled, so the Supervisor holds the workload without starting it, and Managed, so the
        // update service handles it.
        WriteWorkloads(_factory.Root, new { id = "classic", type = "EclipseClassic", updateMode = "Managed", enabled = false });

        // The Supervisor reads the machine's AgentConfig.json once; it is put back at once.
        using (ClassicInstall.Use(_classic))
        {
            // Resolving the detector inside the block makes it read the temporary AgentConfig.json
            // that points at _classic.
            Assert.Equal(_classic, _factory.Services.GetRequiredService<EclipseClassicDetector>().InstallPath);
        }

        // Blocks the constructor until the registry has loaded the classic workload, so every test
        // starts with it present.
        WaitUntil(() => _factory.Services.GetRequiredService<IWorkloadRegistry>().GetWorkload("classic") != null).Wait();
    }

    private IWorkloadUpdateService Updates => _factory.Services.GetRequiredService<IWorkloadUpdateService>();

    private IUserActionRequiredTracker UserActions => _factory.Services.GetRequiredService<IUserActionRequiredTracker>();

    /// <summary>
    /// Reads the file version of the installed xllink.exe, which is the value WriteXllink stamped
    /// into it.
    /// </summary>
    private string InstalledVersion => FileVersionInfo.GetVersionInfo(Path.Combine(_classic, "xllink.exe")).FileVersion!;

    [Fact]
    public async Task Update_applies_the_package_through_the_helper_and_records_the_new_version()
    {
        Assert.Equal("5.3.2", (await Updates.CheckForUpdateAsync("classic"))!.AvailableVersion);
        var messages = new List<string?>();

        var result = await Updates.UpdateWorkloadAsync("classic", new SyncProgress<WorkloadUpdateProgress>(p => messages.Add(p.Message)));

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal(("5.3.1", "5.3.2"), (result.PreviousVersion, result.NewVersion));
        Assert.Equal("5.3.2", _factory.Services.GetRequiredService<IWorkloadRegistry>().GetWorkloadState("classic").Version);
        Assert.Equal("5.3.2", InstalledVersion);
        // The helper's progress message names the version and the target folder.
        Assert.Contains($"Applying 5.3.2 to {_classic}", messages);
        // The update must leave no classic-update.signal file behind in the Classic folder.
        Assert.False(File.Exists(Path.Combine(_classic, "classic-update.signal")));
    }

    [Fact]
    public async Task While_classic_runs_the_user_is_asked_and_no_action_fails_while_retry_finishes()
    {
        // A copy of sleep named xllink gives a running process by that name, which makes the
        // update ask the user to close Classic.
        File.Copy("/bin/sleep", Path.Combine(_work, "xllink"));
        var running = StartServer(Path.Combine(_work, "xllink"), ["60"], new(), _work, null);

        // Left un-awaited so the test can answer the user action while the update waits on it.
        var declined = Updates.UpdateMultipleInPlaceAsync(CancellationToken.None);
        await WaitUntil(() => UserActions.GetAll().Any());
        Assert.Contains("close it, then retry", await _factory.CreateClient().GetStringAsync("workloads"));
        // Declining must fail the update and leave 5.3.1 in place.
        Updates.AnswerUserAction("classic", retry: false);
        var result = (await declined)["classic"];
        Assert.False(result.Success);
        Assert.Equal("5.3.1", InstalledVersion);

        var retried = Updates.ForceRedeployAsync("classic");
        await WaitUntil(() => UserActions.GetAll().Any());
        // The process ends before retry is answered, so the second attempt finds Classic closed
        // and goes ahead.
        running.Dispose();
        Updates.AnswerUserAction("classic", retry: true);
        result = await retried;
        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal("5.3.2", InstalledVersion);
        // Once the update finishes, no user action is left pending.
        Assert.Empty(UserActions.GetAll());
    }

    public void Dispose()
    {
        _factory.Dispose();
        _classicSupervisor.Dispose();
        _portal.Dispose();
        try { Directory.Delete(_work, true); } catch (IOException) { }
    }

    /// <summary>
    /// A tiny assembly carrying <paramref name="version"/> as its file version, as Classic's xllink.exe does.
    /// </summary>
    private static void WriteXllink(string path, string version)
    {
        // Stamps version into an AssemblyFileVersionAttribute, which FileVersionInfo reports as
        // FileVersion once the assembly is saved to path.
        var assembly = new PersistedAssemblyBuilder(new AssemblyName("xllink"), typeof(object).Assembly,
            [new CustomAttributeBuilder(typeof(AssemblyFileVersionAttribute).GetConstructor([typeof(string)])!, [version])]);
        assembly.DefineDynamicModule("xllink").DefineType("Xllink").CreateType();
        assembly.Save(path);
    }
}

/// <summary>
/// The "type" field chooses the message class, and a type the parser does not know gives null
/// instead of an error.
/// </summary>
public class PipeMessageParserTests
{
    [Fact]
    public void Known_types_give_their_message_and_an_unknown_type_gives_null()
    {
        var command = Assert.IsType<SupervisorNoActionCommand>(PipeMessageParser.Parse("""{"type":"no-action","installPath":"/eclipse"}"""));
        Assert.Equal("/eclipse", command.InstallPath);
        Assert.Equal(2, Assert.IsType<HelperInterventionMessage>(PipeMessageParser.Parse("""{"type":"intervention","attemptsRemaining":2}""")).AttemptsRemaining);
        Assert.Null(PipeMessageParser.Parse("""{"type":"shutdown","installPath":"/eclipse"}"""));
    }
}
