using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Azure.Storage;
using Azure.Storage.Blobs;
using static DRADEREX.Eclipse.Tests.TestWorkloads;

namespace DRADEREX.Eclipse.Tests;

/// <summary>
/// Backups against the RavenDB stand-in and Azurite, both started here on free loopback ports.
/// </summary>
[Collection(ServerConfigFile.Name)]
public class BackupTests
{
    /// <summary>
    /// Azurite's built-in development account, paired with its published shared key below.
    /// </summary>
    private const string AzuriteAccount = "devstoreaccount1";
    private const string AzuriteKey = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";

    [Fact]
    public async Task Run_now_backs_up_ravendb_and_classic_uploads_new_files_and_removes_old_snapshots()
    {
        var (ravenPort, azuritePort) = (FreePort(), FreePort());
        var work = Directory.CreateTempSubdirectory("backup-test-").FullName;
        using var raven = StartServer("dotnet", [Path.Combine(RepositoryRoot(), "stubs", "RavenDB", "Server", "bin", "Debug", "net10.0", "RavenServer.dll"), "--urls", $"http://127.0.0.1:{ravenPort}"],
            new() { ["RAVEN_DATA_DIR"] = Path.Combine(work, "raven") }, work, $"http://127.0.0.1:{ravenPort}/setup/alive");
        using var azurite = StartAzurite(work, azuritePort);
        using var client = new HttpClient();
        // One document in the Eclipse database, so the full backup has something to hold.
        await client.PutAsJsonAsync($"http://127.0.0.1:{ravenPort}/databases/Eclipse/docs?id=Jobs/1", new { Name = "first job" });
        var classic = Path.Combine(work, "classic");
        Directory.CreateDirectory(Path.Combine(classic, "data"));
        File.WriteAllText(Path.Combine(classic, "data", "current.dbf"), "current");
        File.WriteAllText(Path.Combine(classic, "data", "old.dbf"), "old");
        // A timestamp in a past month sends old.dbf into that month's history zip, while
        // current.dbf goes into the snapshot.
        File.SetLastWriteTimeUtc(Path.Combine(classic, "data", "old.dbf"), new DateTime(2025, 10, 5, 0, 0, 0, DateTimeKind.Utc));
        File.WriteAllText(Path.Combine(classic, "run.log"), "excluded");
        var backups = Path.Combine(work, "backups");

        using (ServerConfigFile.Use($"http://127.0.0.1:{ravenPort}"))
        {
            using var factory = new SupervisorFactory(new() { ["Supervisor:Backup:BlobServiceUri"] = $"http://127.0.0.1:{azuritePort}/{{0}}" });
            Directory.CreateDirectory(Path.Combine(factory.Root, "state"));
            // Seeds the backup config before the Supervisor reads it, so the Classic backup uses
            // the temporary classic folder.
            File.WriteAllText(Path.Combine(factory.Root, "state", "backup-config.json"), JsonSerializer.Serialize(new { Classic = new { EclipsePathOverride = classic } }));
            var api = factory.CreateClientWithKey();

            var test = await (await api.PostAsJsonAsync("api/backup/test-azure", new { accountName = AzuriteAccount, accountKey = AzuriteKey, containerName = "backups" })).Content.ReadFromJsonAsync<JsonElement>();
            // A well-formed key that does not match the account, so Azurite refuses it and the
            // error carries the 403.
            var wrong = await (await api.PostAsJsonAsync("api/backup/test-azure", new { accountName = AzuriteAccount, accountKey = Convert.ToBase64String(new byte[64]), containerName = "backups" })).Content.ReadFromJsonAsync<JsonElement>();
            Assert.True(test.GetProperty("success").GetBoolean());
            Assert.False(wrong.GetProperty("success").GetBoolean());
            Assert.Contains("403", wrong.GetProperty("error").GetString());

            // retentionDays = 1 lets the snapshot that is backdated by three days below fall out
            // of retention. The six-hourly incremental schedule is more frequent than the daily
            // full one, which the config requires.
            var saved = await api.PutAsJsonAsync("api/backup/config", new
            {
                enabled = true, schedule = "DailyMidnight", localBackupPath = backups, retentionDays = 1,
                ravenDbEnabled = true, ravenDbIncrementalSchedule = "EverySixHours", classicEnabled = true,
                cloudEnabled = true, cloudStorageMode = "CustomerProvided",
                customerAzureAccountName = AzuriteAccount, customerAzureAccountKey = AzuriteKey, customerAzureContainerName = "backups"
            });
            Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
            // The account key must not be written to the config file as plain text.
            Assert.DoesNotContain(AzuriteKey, File.ReadAllText(Path.Combine(factory.Root, "state", "backup-config.json")));

            var run = await (await api.PostAsync("api/backup/trigger", null)).Content.ReadFromJsonAsync<JsonElement>();
            Assert.True(run.GetProperty("success").GetBoolean());
            var status = await api.GetFromJsonAsync<JsonElement>("api/backup/status");
            Assert.Equal("Healthy", status.GetProperty("overallHealth").GetString());
            Assert.Single(Directory.GetFiles(Path.Combine(backups, "ravendb"), "*.ravendb-full-backup"));
            Assert.True(File.Exists(Path.Combine(backups, "classic", "history", "2025-10.zip")));
            var firstSnapshot = Assert.Single(Directory.GetFiles(Path.Combine(backups, "classic", "snapshots")));
            var blobs = new BlobServiceClient(new Uri($"http://127.0.0.1:{azuritePort}/{AzuriteAccount}"), new StorageSharedKeyCredential(AzuriteAccount, AzuriteKey))
                .GetBlobContainerClient("backups");
            var firstUpload = blobs.GetBlobs().Select(b => b.Name).ToList();
            // Three blobs: the RavenDB full backup, the history zip and the snapshot.
            Assert.Equal(3, firstUpload.Count);

            // Three days is older than retentionDays = 1, so the next run must delete this
            // snapshot.
            File.SetLastWriteTimeUtc(firstSnapshot, DateTime.UtcNow.AddDays(-3));
            var history = blobs.GetBlobClient(firstUpload.Single(n => n.EndsWith("2025-10.zip"))).GetProperties().Value.LastModified;
            // Waiting over a second makes a re-upload of the history zip show as a different
            // LastModified.
            await Task.Delay(1100);
            await api.PostAsync("api/backup/trigger", null);

            Assert.False(File.Exists(firstSnapshot));
            Assert.Single(Directory.GetFiles(Path.Combine(backups, "classic", "snapshots")));
            // 3 from the first run plus a new RavenDB backup and a new snapshot gives 5, so the
            // expired snapshot's blob stays and the history zip is not uploaded again.
            Assert.Equal(5, blobs.GetBlobs().Count());
            // The history blob's LastModified is unchanged, which shows the unchanged zip was
            // skipped.
            Assert.Equal(history, blobs.GetBlobClient(firstUpload.Single(n => n.EndsWith("2025-10.zip"))).GetProperties().Value.LastModified);
        }
    }

    [Fact]
    public async Task Config_refuses_an_incremental_schedule_not_more_frequent_than_the_full_one()
    {
        using var factory = new SupervisorFactory();

        var response = await factory.CreateClientWithKey().PutAsJsonAsync("api/backup/config", new
        {
            enabled = true, schedule = "EverySixHours", localBackupPath = factory.Root, retentionDays = 7,
            ravenDbEnabled = true, ravenDbIncrementalSchedule = "DailyMidnight", cloudStorageMode = "None"
        });
        // Fetched without a key to confirm that the backup page still renders its form after the
        // refused save.
        var page = await factory.CreateClient().GetStringAsync("backup");

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("Local backup path", page);
    }

    /// <summary>
    /// Runs the Azurite blob service installed under tools, with its data under the work folder,
    /// and waits until its root URL answers.
    /// </summary>
    private static IDisposable StartAzurite(string work, int port) =>
        StartServer(Path.Combine(RepositoryRoot(), "tools", "azurite", "node_modules", ".bin", "azurite-blob"),
            ["--blobHost", "127.0.0.1", "--blobPort", port.ToString(), "--location", Path.Combine(work, "azurite"), "--silent", "--skipApiVersionCheck"],
            new(), work, $"http://127.0.0.1:{port}/");
}
