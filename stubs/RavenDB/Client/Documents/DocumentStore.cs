// Stand-in for RavenDB.Client (Raven.Client.Documents.IDocumentStore / DocumentStore): holds the
// server URL and database, and sends each operation as one HTTP request to Urls[0].
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Raven.Client.Documents.Operations;
using Raven.Client.Exceptions;
using Raven.Client.Http;

namespace Raven.Client.Documents;

public interface IDocumentStore : IDisposable
{
    MaintenanceOperationExecutor Maintenance { get; }

    OperationExecutor Operations { get; }

    IDocumentStore Initialize();
}

public class DocumentStore : IDocumentStore
{
    private readonly object _sync = new();
    private HttpClient? _httpClient;
    private string? _serverUrl;
    private bool _disposed;
    private MaintenanceOperationExecutor? _maintenance;
    private OperationExecutor? _operations;

    public string[] Urls { get; set; } = [];

    public string? Database { get; set; }

    public MaintenanceOperationExecutor Maintenance => _maintenance ??= new MaintenanceOperationExecutor(this);

    public OperationExecutor Operations => _operations ??= new OperationExecutor(this);

    /// <summary>
    /// Checks the configuration and prepares the HTTP client; does not contact the server.
    /// Calling it again on an initialized store does nothing.
    /// </summary>
    public IDocumentStore Initialize()
    {
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_httpClient is not null)
                return this;

            if (Urls is null || Urls.Length == 0)
                throw new InvalidOperationException("Document store URLs cannot be empty");

            foreach (var url in Urls)
            {
                if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
                    (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                {
                    throw new InvalidOperationException($"The url '{url}' is not valid");
                }
            }

            _serverUrl = Urls[0].TrimEnd('/');
            _httpClient = new HttpClient();
            _httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            return this;
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
                return;
            _disposed = true;
            _httpClient?.Dispose();
            _httpClient = null;
        }
    }

    internal async Task<TResult> ExecuteAsync<TResult>(RavenCommand<TResult> command, CancellationToken token)
    {
        HttpClient client;
        string serverUrl;
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_httpClient is null || _serverUrl is null)
                throw new InvalidOperationException(
                    "You cannot open a session or access the database commands before initializing the document store. Did you forget calling Initialize()?");
            client = _httpClient;
            serverUrl = _serverUrl;
        }

        if (string.IsNullOrWhiteSpace(Database))
            throw new InvalidOperationException(
                "Cannot determine database to operate on. Please either specify 'database' directly as an action parameter or set the default database to operate on using 'DocumentStore.Database' property.");

        var url = serverUrl + command.Path(Uri.EscapeDataString(Database));
        using var request = new HttpRequestMessage(command.Method, url);
        if (command.Body is not null)
        {
            request.Content = new StringContent(
                JsonSerializer.Serialize(command.Body, command.Body.GetType(), RavenJson.Options),
                Encoding.UTF8,
                "application/json");
        }

        using var response = await client.SendAsync(request, token).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);

        if (response.IsSuccessStatusCode)
            return command.ReadResult(body);

        if (command.HandleFailure is { } handle)
        {
            var (handled, result) = handle(response.StatusCode, body);
            if (handled)
                return result;
        }

        // Every failure the command does not handle becomes a plain RavenException here.
        // RavenDB.Client instead turns the server's error Type into a matching exception, such as
        // ConcurrencyException.
        throw new RavenException(
            $"{command.Method} {url} failed with {(int)response.StatusCode} {response.ReasonPhrase}: {ErrorMessage(body)}");
    }

    private static string ErrorMessage(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty("Message", out var message) &&
                message.ValueKind == JsonValueKind.String)
            {
                return message.GetString()!;
            }
        }
        catch (JsonException)
        {
        }

        return string.IsNullOrWhiteSpace(body) ? "(no message)" : body;
    }
}
