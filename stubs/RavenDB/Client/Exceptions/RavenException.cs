// Stand-in for RavenDB.Client (Raven.Client.Exceptions.RavenException): thrown when the server
// answers a request with a failure status.
namespace Raven.Client.Exceptions;

public class RavenException : Exception
{
    public RavenException(string message)
        : base(message)
    {
    }

    public RavenException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
