// Stand-in for RavenDB.Client (Raven.Client.Documents.Operations.PatchOperation, PatchRequest,
// PatchStatus): patches one document with a script; a missing document is DocumentDoesNotExist.
using System.Net;
using System.Text.Json;
using Raven.Client.Exceptions;
using Raven.Client.Http;

namespace Raven.Client.Documents.Operations;

/// <summary>
/// Carries only Script. RavenDB.Client's PatchRequest also has Values, which hold the arguments a
/// script reads.
/// </summary>
public class PatchRequest
{
    public string? Script { get; set; }
}

public enum PatchStatus
{
    DocumentDoesNotExist,
    Created,
    Patched,
    Skipped,
    NotModified,
}

public class PatchOperation : IOperation<PatchStatus>
{
    private readonly string _id;
    private readonly string? _changeVector;
    private readonly PatchRequest _patch;

    /// <summary>
    /// Unlike RavenDB.Client's constructor, this one takes no patchIfMissing request, so a missing
    /// document is never created through it.
    /// </summary>
    public PatchOperation(string id, string? changeVector, PatchRequest patch)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentNullException.ThrowIfNull(patch);
        if (string.IsNullOrWhiteSpace(patch.Script))
            throw new ArgumentNullException(nameof(patch), "Patch script cannot be null or empty");
        _id = id;
        _changeVector = changeVector;
        _patch = patch;
    }

    RavenCommand<PatchStatus> IOperation<PatchStatus>.GetCommand() => new()
    {
        Method = HttpMethod.Patch,
        Path = database =>
            $"/databases/{database}/docs?id={Uri.EscapeDataString(_id)}" +
            (_changeVector is null ? "" : $"&changeVector={Uri.EscapeDataString(_changeVector)}"),
        Body = new PatchBody(new PatchRequest { Script = _patch.Script }),
        ReadResult = body => RavenJson.Deserialize<PatchAnswer>(body).Status
            ?? throw new RavenException("The server's patch answer has no Status"),
        // The server answers 404 with Status DocumentDoesNotExist when the document is missing.
        HandleFailure = (code, body) =>
            code == HttpStatusCode.NotFound && TryReadStatus(body) is PatchStatus.DocumentDoesNotExist
                ? (true, PatchStatus.DocumentDoesNotExist)
                : (false, default),
    };

    private static PatchStatus? TryReadStatus(string body)
    {
        try
        {
            return JsonSerializer.Deserialize<PatchAnswer>(body, RavenJson.Options)?.Status;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private sealed record PatchBody(PatchRequest Patch);

    private sealed class PatchAnswer
    {
        public PatchStatus? Status { get; set; }
    }
}
