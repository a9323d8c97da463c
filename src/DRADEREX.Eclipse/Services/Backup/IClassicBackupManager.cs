/*
 * Contract for running one classic backup pass, cancellable by token.
 */
namespace DRADEREX.Eclipse.Services.Backup;

public interface IClassicBackupManager
{
    Task RunBackupAsync(CancellationToken cancellationToken);
}
