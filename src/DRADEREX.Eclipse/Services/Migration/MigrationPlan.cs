/*
 * Describes a migration as one WorkloadMigration per existing service. Planning fills in its
 * source and target data folders, and execution later records whether the service stopped and
 * where its backup went. The two flags on the plan decide what becomes of the old Windows
 * services.
 */
using DRADEREX.Eclipse.Services.Setup;

namespace DRADEREX.Eclipse.Services.Migration;

public class MigrationPlan
{
    public List<WorkloadMigration> Workloads { get; set; } = new();
    /// <summary>
    /// Defaults leave the old Windows services installed but disabled.
    /// </summary>
    public bool RemoveWindowsServices { get; set; } = false;
    public bool DisableWindowsServices { get; set; } = true;
}

public class WorkloadMigration
{
    public string WorkloadId { get; set; } = string.Empty;
    public string ServiceName { get; set; } = string.Empty;
    public ServiceConfiguration ServiceConfiguration { get; set; } = new();
    public string SourceDataPath { get; set; }
    public string TargetDataPath { get; set; }
    public bool RequiresDataMigration { get; set; }
    public string BackupPath { get; set; }
    public bool WasServiceStopped { get; set; }
}
