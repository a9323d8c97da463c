/*
 * Describes one compatibility problem for a workload, optionally tied to a dependency, with its
 * severity and message.
 */
namespace DRADEREX.Eclipse.Updates
{
    public class CompatibilityIssue
    {
        public required string WorkloadId { get; init; }
        public string? DependencyId { get; init; }
        public required CompatibilitySeverity Severity { get; init; }
        public required string Message { get; init; }
    }
}
