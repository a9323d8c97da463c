/*
 * Runs the supervisor against a portal server started from the stub project and reads what reaches
 * the portal's data folder: workload event reports, diagnostics packages with secrets redacted,
 * and emergency access checks. Each test stops the portal partway through. It then checks that the
 * supervisor answers 502 Bad Gateway instead of succeeding.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using static DRADEREX.Eclipse.Tests.TestWorkloads;

namespace DRADEREX.Eclipse.Tests;

/// <summary>
/// What the Supervisor sends to the portal stand-in: status reports, diagnostics packages and
/// emergency access codes, and how it answers while the portal is down.
/// </summary>
public class PortalReportingTests
{
    /// <summary>
    /// The portal stand-in, which a test may stop before it ends.
    /// </summary>
    private sealed class Portal(string data, int port) : IDisposable
    {
        /// <summary>
        /// Starts the portal from its built assembly on the given port, with its data folder in
        /// PORTAL_DATA_DIR, and waits until api/versions answers.
        /// </summary>
        private IDisposable? _server = StartServer("dotnet",
            [Path.Combine(RepositoryRoot(), "stubs", "Portal", "bin", "Debug", "net10.0", "Portal.dll"), "--urls", $"http://127.0.0.1:{port}"],
            new() { ["PORTAL_DATA_DIR"] = data }, data, $"http://127.0.0.1:{port}/api/versions");

        public void Dispose()
        {
            _server?.Dispose();
            // Clearing the field makes the later Dispose from the test's using statement do
            // nothing after an early stop.
            _server = null;
        }
    }

    [Fact]
    public async Task Reports_a_workload_start_and_uploads_a_redacted_package_then_answers_502_with_the_portal_down()
    {
        var (port, portalPort) = (FreePort(), FreePort());
        var portalData = Directory.CreateTempSubdirectory("portal-").FullName;
        using var portal = new Portal(portalData, portalPort);
        // The storage account key is set so the diagnostics package can be checked for its
        // redaction.
        using var factory = new SupervisorFactory(new()
        {
            ["Supervisor:PortalBaseUrl"] = $"http://127.0.0.1:{portalPort}",
            ["Supervisor:Backup:StorageAccountKey"] = "s3cret-value",
        });
        WriteWorkloads(factory.Root, new
        {
            id = "web", updateMode = "Hosted", executablePath = "/usr/bin/python3",
            arguments = $"-m http.server {port} --bind 127.0.0.1", healthCheck = HttpCheck(port)
        });
        var client = factory.CreateClientWithKey();

        // Polls the portal's reports folder until one report carries a Started event for the web
        // workload.
        await WaitUntil(() => Directory.Exists(Path.Combine(portalData, "reports")) && Directory.GetFiles(Path.Combine(portalData, "reports"))
            .Select(File.ReadAllText).Any(r => r.Contains("\"eventType\":\"Started\"") && r.Contains("\"workloadId\":\"web\"")));
        using var zip = new ZipArchive(await client.GetStreamAsync("api/diagnostics/report"));
        var settings = new StreamReader(zip.GetEntry("settings.json")!.Open()).ReadToEnd();
        var sent = await client.PostAsync("api/diagnostics/send", null);
        // Stopping the portal here makes the next send fail to connect.
        portal.Dispose();
        var sentWhileDown = await client.PostAsync("api/diagnostics/send", null);

        Assert.Contains("\"StorageAccountKey\": \"[redacted]\"", settings);
        // Every entry of the package, not just settings.json, is searched for the raw key.
        Assert.All(zip.Entries, e => Assert.DoesNotContain("s3cret-value", new StreamReader(e.Open()).ReadToEnd()));
        Assert.Contains(zip.Entries, e => e.FullName == "state/workloads.json");
        Assert.Equal(HttpStatusCode.OK, sent.StatusCode);
        // Only the send made while the portal was up reached it, so exactly one package is stored.
        Assert.Single(Directory.GetFiles(Path.Combine(portalData, "diagnostics"), "*.zip"));
        Assert.Equal(HttpStatusCode.BadGateway, sentWhileDown.StatusCode);
        Assert.Contains("Connection refused", await sentWhileDown.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Emergency_access_codes_are_checked_against_the_portals_list()
    {
        var portalPort = FreePort();
        var portalData = Directory.CreateTempSubdirectory("portal-").FullName;
        File.WriteAllText(Path.Combine(portalData, "emergency-codes.txt"), "ABC123\n");
        using var portal = new Portal(portalData, portalPort);
        using var factory = new SupervisorFactory(new() { ["Supervisor:PortalBaseUrl"] = $"http://127.0.0.1:{portalPort}" });
        // A client without the API key, since emergency access is reached without it.
        var client = factory.CreateClient();

        var wrong = await client.PostAsJsonAsync("api/emergency-access", new { code = "XYZ999" });
        // The portal lists ABC123 in upper case, so this lower-case code being accepted shows the
        // check ignores case.
        var right = await client.PostAsJsonAsync("api/emergency-access", new { code = "abc123" });
        portal.Dispose();
        var down = await client.PostAsJsonAsync("api/emergency-access", new { code = "abc123" });

        using var refused = JsonDocument.Parse(await wrong.Content.ReadAsStringAsync());
        Assert.False(refused.RootElement.GetProperty("success").GetBoolean());
        Assert.Equal("Invalid or expired emergency access code", refused.RootElement.GetProperty("error").GetString());
        Assert.Contains("\"success\":true", await right.Content.ReadAsStringAsync());
        // With the portal gone, the answer is 502 and still carries success false.
        Assert.Equal(HttpStatusCode.BadGateway, down.StatusCode);
        Assert.Contains("\"success\":false", await down.Content.ReadAsStringAsync());
    }
}
