/*
 * Runs the setup's database services against a database server started from the stub project, with
 * ServerConfig.json pointed at it for the length of each test. One test has the preferences seeder
 * wait for a preferences document and then set its alert flags. The other has the licence
 * activator push the stored licence's database licence once a matching workload exists.
 */
using System.Net.Http.Json;
using System.Text.Json;
using DRADEREX.Eclipse.Models.Licensing;
using DRADEREX.Eclipse.Services.Licensing;
using DRADEREX.Eclipse.Services.Setup;
using Microsoft.Extensions.DependencyInjection;
using static DRADEREX.Eclipse.Tests.TestWorkloads;

namespace DRADEREX.Eclipse.Tests;

/// <summary>
/// What the setup's RavenDB step does on the RavenDB stand-in, which ServerConfig.json names.
/// </summary>
[Collection(ServerConfigFile.Name)]
public sealed class RavenDbSetupTests : IDisposable
{
    private readonly SupervisorFactory _factory = new();
    private readonly IDisposable _raven;
    private readonly IDisposable _serverConfig;
    /// <summary>
    /// Talks to the database server directly, to seed and read documents without going through the
    /// supervisor.
    /// </summary>
    private readonly HttpClient _client;

    public RavenDbSetupTests()
    {
        var url = $"http://127.0.0.1:{FreePort()}";
        // Starts the server on a free port with its data under the factory's folder, and waits
        // until setup/alive answers.
        _raven = StartServer("dotnet", [Path.Combine(RepositoryRoot(), "stubs", "RavenDB", "Server", "bin", "Debug", "net10.0", "RavenServer.dll"), "--urls", url],
            new() { ["RAVEN_DATA_DIR"] = Path.Combine(_factory.Root, "raven") }, _factory.Root, $"{url}/setup/alive");
        _serverConfig = ServerConfigFile.Use(url);
        _client = new HttpClient { BaseAddress = new Uri(url) };
    }

    [Fact]
    public async Task Seeder_keeps_trying_until_the_preferences_exist_then_hides_the_alerts_and_gives_up_at_its_timeout()
    {
        var seeder = _factory.Services.GetRequiredService<IServerPreferencesSeeder>();
        // With no preferences document yet, a one-second timeout ends in false.
        Assert.False(await seeder.HideAgentAlertsAsync(TimeSpan.FromSeconds(1), CancellationToken.None));

        var hiding = seeder.HideAgentAlertsAsync(TimeSpan.FromSeconds(20), CancellationToken.None);
        await Task.Delay(1000);
        // The document appears a second after the seeder started, with one flag false and an
        // unrelated Theme field.
        await _client.PutAsync("databases/Eclipse/docs?id=SystemPreferences", new StringContent("""{ "HideAgentOfflineAlert": false, "Theme": "dark" }"""));

        Assert.True(await hiding);
        var preferences = await _client.GetFromJsonAsync<JsonElement>("databases/Eclipse/docs?id=SystemPreferences");
        Assert.True(preferences.GetProperty("HideAgentOfflineAlert").GetBoolean());
        Assert.True(preferences.GetProperty("HideCommOfflineAlert").GetBoolean());
        // The Theme set earlier survives, so the seeder changes the two flags in the existing
        // document rather than replacing it.
        Assert.Equal("dark", preferences.GetProperty("Theme").GetString());
    }

    [Fact]
    public async Task The_licences_ravendb_licence_is_activated_once_there_is_a_ravendb_workload()
    {
        await _factory.Services.GetRequiredService<ILicenseService>().StoreLicenseAsync("PRO-KEY", new LicenseInfo
        {
            SerialNumber = "SN-1",
            SupervisorConfig = new SupervisorConfig { RavenDbLicenseJson = """{ "Id": "raven-lic-1", "Name": "Mills" }""" }
        });
        var activator = _factory.Services.GetRequiredService<IRavenDbLicenseActivator>();
        // Skipped because no workload with id ravendb exists yet.
        Assert.Equal(RavenLicenseReconcileOutcome.Skipped, (await activator.EnsureLicenseAsync()).Outcome);

        // A disabled definition is enough for activation to proceed.
        await _factory.Services.GetRequiredService<ISetupInstallationService>().CreateWorkloadDefinitionsAsync([new WorkloadConfiguration { Id = "ravendb", Enabled = false }]);
        Assert.Equal(RavenLicenseReconcileOutcome.Activated, (await activator.EnsureLicenseAsync()).Outcome);
        // A second call finds the same licence already on the server.
        Assert.Equal(RavenLicenseReconcileOutcome.AlreadyCurrent, (await activator.EnsureLicenseAsync()).Outcome);
        Assert.Equal("raven-lic-1", (await _client.GetFromJsonAsync<JsonElement>("license/status")).GetProperty("Id").GetString());
    }

    public void Dispose()
    {
        // The supervisor goes first, so it is down before ServerConfig.json is restored and the
        // database server stops.
        _factory.Dispose();
        _serverConfig.Dispose();
        _raven.Dispose();
        _client.Dispose();
    }
}

/// <summary>
/// Eclipse Server's ServerConfig.json on this machine, which names the RavenDB server: tests that
/// point it elsewhere run one at a time and put the file back afterwards.
/// </summary>
[CollectionDefinition(Name)]
public class ServerConfigFile
{
    public const string Name = "ServerConfig.json";

    /// <summary>
    /// Shared by every process on the machine, which is why the tests using it share one xUnit
    /// collection.
    /// </summary>
    private static readonly string ServerConfigPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DRADEREX Controls", "DRADEREX.Eclipse.Server", "ServerConfig.json");

    /// <summary>
    /// Points ServerConfig.json at the RavenDB server at <paramref name="ravenUrl"/>; disposing restores the previous file.
    /// </summary>
    public static IDisposable Use(string ravenUrl) =>
        ReplaceMachineFile(ServerConfigPath, new { RavenUrl = ravenUrl, RavenDatabase = "Eclipse" });
}
