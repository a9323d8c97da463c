/*
 * Collects the outcome of a migration run: the workloads that moved and those that failed, each
 * paired with its error text.
 */
namespace DRADEREX.Eclipse.Services.Migration;

public class MigrationExecutionResult
{
    public bool Success { get; set; }
    public List<WorkloadMigration> SuccessfulMigrations { get; set; } = new();
    public List<FailedMigration> FailedMigrations { get; set; } = new();
}

public class FailedMigration
{
    public WorkloadMigration Workload { get; set; } = new();
    public string Error { get; set; } = string.Empty;
}
