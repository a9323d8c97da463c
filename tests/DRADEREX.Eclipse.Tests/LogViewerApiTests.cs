/*
 * Drives the log viewer HTTP API through a client that carries the API key. It lists sources and
 * files, reads a slice of the supervisor log by offset, and downloads the whole log. It also
 * checks that unknown sources, names off the allow list and negative offsets are refused.
 */
using System.Net;
using System.Net.Http.Json;
using DRADEREX.Eclipse.Models.LogViewer;

namespace DRADEREX.Eclipse.Tests;

public class LogViewerApiTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own supervisor, which is
    /// disposed after it.
    /// </summary>
    private readonly SupervisorFactory _factory = new();
    private readonly HttpClient _client;

    public LogViewerApiTests()
    {
        _client = _factory.CreateClientWithKey();
    }

    public void Dispose() => _factory.Dispose();

    [Fact]
    public async Task Lists_reads_from_an_offset_and_downloads_the_supervisor_log()
    {
        var sources = await _client.GetFromJsonAsync<List<LogSource>>("api/logs/sources");
        Assert.Contains(sources!, s => s.Key == "supervisor");

        var files = await _client.GetFromJsonAsync<List<LogFileInfo>>("api/logs/supervisor/files");
        var log = Assert.Single(files!, f => f.Name == "supervisor.log");

        var whole = await _client.GetStringAsync("api/logs/supervisor/supervisor.log/download");
        // Reading 20 bytes from offset 10 must report Offset 10 and NextOffset 30, and the text
        // must match characters 10 to 29 of the download; that holds while those bytes are
        // single-byte text.
        var snapshot = await _client.GetFromJsonAsync<LogSnapshot>("api/logs/supervisor/supervisor.log?fromOffset=10&maxBytes=20");
        Assert.Equal(10, snapshot!.Offset);
        Assert.Equal(30, snapshot.NextOffset);
        Assert.Equal(whole.Substring(10, 20), snapshot.Text);
        Assert.True(log.SizeBytes > 0);
    }

    [Theory]
    [InlineData("api/logs/unknown/files")]
    [InlineData("api/logs/unknown/supervisor.log")]
    [InlineData("api/logs/supervisor/..supervisor.log")]
    [InlineData("api/logs/supervisor/other.txt")]
    public async Task Refuses_unknown_sources_and_names_outside_the_allow_list(string url)
    {
        var response = await _client.GetAsync(url);

        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
    }

    [Fact]
    public async Task Refuses_a_negative_offset()
    {
        var response = await _client.GetAsync("api/logs/supervisor/supervisor.log?fromOffset=-1");

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
    }
}
