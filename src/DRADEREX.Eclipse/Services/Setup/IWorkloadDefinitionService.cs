using DRADEREX.Eclipse.Models;

namespace DRADEREX.Eclipse.Services.Setup;

/// <summary>
/// Reads and writes the workload definitions in workloads.json in the state directory.
/// </summary>
public interface IWorkloadDefinitionService
{
    Task SaveWorkloadDefinitionsAsync(List<WorkloadDefinition> definitions);

    Task<List<WorkloadDefinition>> LoadWorkloadDefinitionsAsync();

    Task SaveWorkloadDefinitionAsync(WorkloadDefinition definition);

    Task RemoveWorkloadDefinitionAsync(string workloadId);

    Task<bool> WorkloadExistsAsync(string workloadId);
}
