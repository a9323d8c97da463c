// Stand-in for RavenDB.Client: the one HTTP request an operation sends, and how its answer is read.
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Raven.Client.Http;

internal sealed class RavenCommand<TResult>
{
    public required HttpMethod Method { get; init; }

    /// <summary>Path and query under the server URL, given the URL-escaped database name.</summary>
    public required Func<string, string> Path { get; init; }

    /// <summary>Serialized as the JSON request body when not null.</summary>
    public object? Body { get; init; }

    /// <summary>Reads a success answer's body.</summary>
    public required Func<string, TResult> ReadResult { get; init; }

    /// <summary>
    /// Turns a failure answer into a result when that failure is an expected outcome
    /// (returns true); otherwise the executor throws.
    /// </summary>
    public Func<HttpStatusCode, string, (bool Handled, TResult Result)>? HandleFailure { get; init; }
}

internal static class RavenJson
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public static T Deserialize<T>(string body) =>
        JsonSerializer.Deserialize<T>(body, Options)
        ?? throw new Exceptions.RavenException("The server answered with an empty (null) result");
}
