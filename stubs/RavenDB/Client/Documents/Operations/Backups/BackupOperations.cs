// Stand-in for RavenDB.Client (Raven.Client.Documents.Operations.Backups): creating/updating a
// periodic backup task, starting one of its backups, and reading its status.
using Raven.Client.Http;

namespace Raven.Client.Documents.Operations.Backups;

/// <summary>Creates the task (TaskId 0 or unknown) or replaces it; the result carries its id.</summary>
public class UpdatePeriodicBackupOperation : IMaintenanceOperation<UpdatePeriodicBackupOperationResult>
{
    private readonly PeriodicBackupConfiguration _configuration;

    public UpdatePeriodicBackupOperation(PeriodicBackupConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        _configuration = configuration;
    }

    RavenCommand<UpdatePeriodicBackupOperationResult> IMaintenanceOperation<UpdatePeriodicBackupOperationResult>.GetCommand() => new()
    {
        Method = HttpMethod.Post,
        Path = database => $"/databases/{database}/admin/periodic-backup",
        Body = _configuration,
        ReadResult = RavenJson.Deserialize<UpdatePeriodicBackupOperationResult>,
    };
}

public class UpdatePeriodicBackupOperationResult
{
    public long TaskId { get; set; }
}

/// <summary>Asks the server to run a backup of the task now.</summary>
public class StartBackupOperation : IMaintenanceOperation<StartBackupOperationResult>
{
    private readonly bool _isFullBackup;
    private readonly long _taskId;

    public StartBackupOperation(bool isFullBackup, long taskId)
    {
        _isFullBackup = isFullBackup;
        _taskId = taskId;
    }

    RavenCommand<StartBackupOperationResult> IMaintenanceOperation<StartBackupOperationResult>.GetCommand() => new()
    {
        Method = HttpMethod.Post,
        Path = database =>
            $"/databases/{database}/admin/backup/database?isFullBackup={(_isFullBackup ? "true" : "false")}&taskId={_taskId}",
        ReadResult = RavenJson.Deserialize<StartBackupOperationResult>,
    };
}

public class StartBackupOperationResult
{
}

/// <summary>Reads the task's backup status; Status is null while the task never ran.</summary>
public class GetPeriodicBackupStatusOperation : IMaintenanceOperation<GetPeriodicBackupStatusOperationResult>
{
    private readonly long _taskId;

    public GetPeriodicBackupStatusOperation(long taskId) => _taskId = taskId;

    RavenCommand<GetPeriodicBackupStatusOperationResult> IMaintenanceOperation<GetPeriodicBackupStatusOperationResult>.GetCommand() => new()
    {
        Method = HttpMethod.Get,
        Path = database => $"/periodic-backup/status?name={database}&taskId={_taskId}",
        ReadResult = RavenJson.Deserialize<GetPeriodicBackupStatusOperationResult>,
    };
}

public class GetPeriodicBackupStatusOperationResult
{
    public PeriodicBackupStatus? Status { get; set; }
}

public class PeriodicBackupStatus
{
    public DateTime? LastFullBackup { get; set; }

    public DateTime? LastIncrementalBackup { get; set; }

    /// <summary>The last backup's failure; null when it succeeded.</summary>
    public Error? Error { get; set; }
}

public class Error
{
    public string? Exception { get; set; }
}
