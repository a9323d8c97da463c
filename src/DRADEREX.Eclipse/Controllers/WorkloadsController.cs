/*
 * Serves one GET endpoint, guarded by the supervisor policy attribute, that pairs each registered
 * workload definition with the registry's current state for its Id.
 */
using DRADEREX.Eclipse.Authorization;
using DRADEREX.Eclipse.Models;
using DRADEREX.Eclipse.Services;
using Microsoft.AspNetCore.Mvc;

namespace DRADEREX.Eclipse.Controllers;

/// <summary>
/// The supervised workloads with their live state.
/// </summary>
[ApiController]
[Route("api/workloads")]
[SupervisorAuthorize]
public class WorkloadsController : ControllerBase
{
    private readonly IWorkloadRegistry _workloadRegistry;

    public WorkloadsController(IWorkloadRegistry workloadRegistry)
    {
        _workloadRegistry = workloadRegistry;
    }

    /// <summary>
    /// Select is lazy, so each state is read while the response is serialized, with one registry
    /// call per workload.
    /// </summary>
    [HttpGet]
    public ActionResult<IEnumerable<WorkloadWithState>> GetWorkloads() =>
        Ok(_workloadRegistry.GetWorkloads().Select(w => new WorkloadWithState(w, _workloadRegistry.GetWorkloadState(w.Id))));
}

public record WorkloadWithState(WorkloadDefinition Workload, WorkloadState State);
