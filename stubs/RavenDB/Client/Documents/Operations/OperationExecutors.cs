// Stand-in for RavenDB.Client (Raven.Client.Documents.Operations): the maintenance and operations
// executors and the operation interfaces they take.
using Raven.Client.Documents.Session;
using Raven.Client.Http;

namespace Raven.Client.Documents.Operations;

/// <summary>A database administration operation whose answer is a <typeparamref name="TResult"/>.</summary>
public interface IMaintenanceOperation<TResult>
{
    internal RavenCommand<TResult> GetCommand();
}

/// <summary>A document operation whose answer is a <typeparamref name="TResult"/>.</summary>
public interface IOperation<TResult>
{
    internal RavenCommand<TResult> GetCommand();
}

public class MaintenanceOperationExecutor
{
    private readonly DocumentStore _store;

    internal MaintenanceOperationExecutor(DocumentStore store) => _store = store;

    /// <summary>Sends the operation as one request to the store's database and returns its result.</summary>
    public Task<TResult> SendAsync<TResult>(IMaintenanceOperation<TResult> operation, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(operation);
        return _store.ExecuteAsync(operation.GetCommand(), token);
    }
}

public class OperationExecutor
{
    private readonly DocumentStore _store;

    internal OperationExecutor(DocumentStore store) => _store = store;

    /// <summary>Sends the operation as one request to the store's database and returns its result.</summary>
    public Task<TResult> SendAsync<TResult>(IOperation<TResult> operation, SessionInfo? sessionInfo = null, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(operation);
        return _store.ExecuteAsync(operation.GetCommand(), token);
    }
}
