using DRADEREX.Eclipse.Models;

namespace DRADEREX.Eclipse.Services.Workloads;

/// <summary>
/// The additional workloads a supervisor can host beyond its built-in Eclipse Server. These templates carry
/// nothing beyond the package source and the dependency on the local Eclipse Server, and are unconfigured
/// (disabled, no arguments) until the workload page sets the job.
/// </summary>
public static class AdditionalWorkloadCatalog
{
	/// <summary>
	/// This id is also the portal package name in the template, so changing it changes both.
	/// </summary>
	public const string DeviceSimulatorId = "device-simulator";

	/// <summary>
	/// Factories rather than shared instances, so each Create call returns a new definition that
	/// callers can change and register without touching the template. Keys compare
	/// case-insensitively.
	/// </summary>
	private static readonly IReadOnlyDictionary<string, Func<WorkloadDefinition>> Templates =
		new Dictionary<string, Func<WorkloadDefinition>>(StringComparer.OrdinalIgnoreCase)
		{
			[DeviceSimulatorId] = () => new WorkloadDefinition
			{
				Id = DeviceSimulatorId,
				Name = "Device Simulator",
				Description = "Captures, anonymizes, simulates and replays Pathfinder / Machine Buddy device data against Eclipse Server. Configure its job through the arguments (--capture, --replay, --player-piano …).",
				Type = WorkloadType.Custom,
				PackageSource = new PackageSourceConfig
				{
					Provider = PackageProvider.Portal,
					PackageId = "draderex-device-simulator",
					PortalPackage = DeviceSimulatorId,
					ExecutableName = "DeviceSimulator.Cli.exe"
				},
				ExecutablePath = "DeviceSimulator.Cli.exe",
				Arguments = string.Empty,
				DependsOn = ["eclipse-server"],
				HealthCheck = new HealthCheckConfig { Type = HealthCheckType.Process },
				UpdateMode = WorkloadUpdateMode.Hosted,
				Enabled = false,
				EnableAutoRestart = true
			}
		};

	/// <summary>The ids this supervisor knows how to host.</summary>
	public static IReadOnlyCollection<string> KnownIds => [.. Templates.Keys];

	/// <summary>
	/// Null, empty or whitespace ids are rejected before the lookup, since the dictionary throws on
	/// a null key.
	/// </summary>
	public static bool Contains(string workloadId) =>
		!string.IsNullOrWhiteSpace(workloadId) && Templates.ContainsKey(workloadId);

	/// <summary>A fresh template, or null if the id isn't a known additional workload.</summary>
	public static WorkloadDefinition? Create(string workloadId) =>
		string.IsNullOrWhiteSpace(workloadId) || !Templates.TryGetValue(workloadId, out var create) ? null : create();
}
