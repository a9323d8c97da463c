// Stand-in for RavenDB.Client (Raven.Client.Documents.Session.SessionInfo): only the type, so that
// OperationExecutor.SendAsync(operation, sessionInfo, token) has the real client's shape.
namespace Raven.Client.Documents.Session;

public sealed class SessionInfo
{
    internal SessionInfo()
    {
    }
}
