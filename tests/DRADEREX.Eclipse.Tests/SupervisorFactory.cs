using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

namespace DRADEREX.Eclipse.Tests;

/// <summary>
/// Starts the real Program with its state, workloads and key folders in a fresh temporary folder.
/// Settings passed in override appsettings.json.
/// </summary>
public class SupervisorFactory : WebApplicationFactory<Program>
{
    private readonly Dictionary<string, string?> _settings;

    public SupervisorFactory(Dictionary<string, string?>? settings = null)
    {
        Root = Directory.CreateTempSubdirectory("supervisor-test-").FullName;
        _settings = new Dictionary<string, string?>
        {
            ["Supervisor:StateDirectory"] = Path.Combine(Root, "state"),
            ["Supervisor:WorkloadsDirectory"] = Path.Combine(Root, "workloads"),
            ["Supervisor:Authentication:KeyDirectory"] = Path.Combine(Root, "keys"),
            // No portal unless a test starts the stand-in and names it.
            ["Supervisor:PortalBaseUrl"] = null,
        };
        foreach (var (key, value) in settings ?? new())
        {
            _settings[key] = value;
        }
    }

    public string Root { get; }

    /// <summary>The key the Supervisor made at start.</summary>
    public string Key => File.ReadAllText(Path.Combine(Root, "keys", "supervisor.key")).Trim();

    public HttpClient CreateClientWithKey(string? key = null)
    {
        var client = CreateClient();
        client.DefaultRequestHeaders.Authorization = new("Bearer", key ?? Key);
        return client;
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        foreach (var (key, value) in _settings)
        {
            builder.UseSetting(key, value);
        }
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
