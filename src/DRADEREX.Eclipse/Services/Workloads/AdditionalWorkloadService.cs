/*
 * Decides which extra workloads this supervisor may host, installs or updates their packages, and
 * writes their run settings. Every license check goes through IsEntitled over the license's
 * EnabledWorkloads map. InstallAsync registers and saves a catalog template only when the id is
 * not yet in the registry, then hands the download to the update service. Afterwards it turns
 * auto-restart back on if the update cleared it, and reports an up-to-date reinstall as success.
 * ConfigureAsync is the step that turns on a workload registered disabled by InstallAsync.
 */
using DRADEREX.Eclipse.Models;
using DRADEREX.Eclipse.Services.Licensing;
using DRADEREX.Eclipse.Updates;
using Microsoft.Extensions.Logging;

namespace DRADEREX.Eclipse.Services.Workloads;

/// <summary>An additional workload this supervisor is licensed to host.</summary>
public record AvailableAdditionalWorkload(string Id, string Name, string Description);

/// <summary>Installs — and configures — the extra workloads the supervisor can host.</summary>
public class AdditionalWorkloadService : IAdditionalWorkloadService
{
	private readonly ILogger<AdditionalWorkloadService> logger;
	private readonly IWorkloadRegistry workloadRegistry;
	private readonly ILicenseService licenseService;
	private readonly IWorkloadUpdateService updateService;
	private readonly IVersionedInstallationManager installationManager;

	public AdditionalWorkloadService(
		ILogger<AdditionalWorkloadService> logger,
		IWorkloadRegistry workloadRegistry,
		ILicenseService licenseService,
		IWorkloadUpdateService updateService,
		IVersionedInstallationManager installationManager)
	{
		this.logger = logger;
		this.workloadRegistry = workloadRegistry;
		this.licenseService = licenseService;
		this.updateService = updateService;
		this.installationManager = installationManager;
	}

	/// <summary>Whether the current license grants a workload id.</summary>
	public async Task<bool> IsEntitledAsync(string workloadId) =>
		IsEntitled((await licenseService.GetLicenseInfoAsync())?.EnabledWorkloads, workloadId);

	/// <summary>
	/// False when the map is null, the id is blank, the id is absent or the id maps to false; e.g.
	/// {"device-simulator": false} gives false.
	/// </summary>
	internal static bool IsEntitled(IReadOnlyDictionary<string, bool>? enabledWorkloads, string workloadId) =>
		enabledWorkloads != null && !string.IsNullOrWhiteSpace(workloadId) &&
		enabledWorkloads.TryGetValue(workloadId, out var enabled) && enabled;

	/// <summary>Additional workloads this supervisor knows about that the license allows and that aren't registered yet.</summary>
	public async Task<IReadOnlyList<AvailableAdditionalWorkload>> GetAvailableAsync()
	{
		var enabled = (await licenseService.GetLicenseInfoAsync())?.EnabledWorkloads;
		// Ids come from KnownIds, so Create returns a template here; it is built only to read its
		// name and description.
		return AdditionalWorkloadCatalog.KnownIds
			.Where(id => IsEntitled(enabled, id) && workloadRegistry.GetWorkload(id) == null)
			.Select(id => AdditionalWorkloadCatalog.Create(id)!)
			.Select(def => new AvailableAdditionalWorkload(def.Id, def.Name, def.Description))
			.ToList();
	}

	/// <summary>Ids of registered package-backed workloads the supervisor's current licence doesn't allow.</summary>
	public async Task<IReadOnlySet<string>> GetUnlicensedRegisteredAsync()
	{
		var enabled = (await licenseService.GetLicenseInfoAsync())?.EnabledWorkloads;
		// Only Portal-provided workloads are checked, so plain executables and other providers
		// never appear; the returned set compares ids case-insensitively.
		return workloadRegistry.GetWorkloads()
			.Where(w => w.PackageSource?.Provider == PackageProvider.Portal && !IsEntitled(enabled, w.Id))
			.Select(w => w.Id)
			.ToHashSet(StringComparer.OrdinalIgnoreCase);
	}

	/// <summary>Registers the workload from its template if needed, then downloads and installs its package.</summary>
	public async Task<WorkloadUpdateResult> InstallAsync(
		string workloadId,
		IProgress<WorkloadUpdateProgress>? progress = null,
		CancellationToken cancellationToken = default)
	{
		var existing = workloadRegistry.GetWorkload(workloadId);
		if (existing == null)
		{
			// The license is checked only on this first-registration path; an already registered
			// workload goes straight to the update.
			var template = AdditionalWorkloadCatalog.Create(workloadId);
			if (template == null)
				return new WorkloadUpdateResult { WorkloadId = workloadId, Success = false, ErrorMessage = $"'{workloadId}' is not an additional workload this supervisor knows" };

			if (!await IsEntitledAsync(workloadId))
				return new WorkloadUpdateResult { WorkloadId = workloadId, Success = false, ErrorMessage = $"This installation is not licensed for '{workloadId}'" };

			logger.LogInformation("Registering additional workload {WorkloadId} from the catalog (disabled until configured)", workloadId);
			// Registered in memory first, then persisted, so the update service can find the
			// definition by id.
			workloadRegistry.RegisterWorkload(template);
			await workloadRegistry.SaveWorkloadAsync(template);
		}
		else if (existing.PackageSource == null)
		{
			// A workload with no package source has nothing for the update service to download.
			return new WorkloadUpdateResult { WorkloadId = workloadId, Success = false, ErrorMessage = $"'{workloadId}' is registered as a plain executable, not a package-backed workload" };
		}

		// Read before the update, because it decides both the log wording and whether a "No update
		// available" failure is later treated as a no-op.
		var installed = await installationManager.GetCurrentVersionAsync(workloadId);
		logger.LogInformation("{Action} additional workload {WorkloadId}{Version}",
			installed == null ? "Installing" : "Updating",
			workloadId,
			installed == null ? string.Empty : $" (currently {installed})");

		// Captured before the update runs; a missing definition counts as true.
		var autoRestart = workloadRegistry.GetWorkload(workloadId)?.EnableAutoRestart ?? true;
		var result = await updateService.UpdateWorkloadAsync(workloadId, progress, cancellationToken);
		if (autoRestart)
		{
			// The update may have reset auto-restart; put it back when it was on before.
			var current = workloadRegistry.GetWorkload(workloadId);
			if (current != null && !current.EnableAutoRestart)
				await workloadRegistry.UpdateWorkloadDefinitionAsync(workloadId, def => def.EnableAutoRestart = true);
		}

		// The message is matched exactly. E.g. installed "1.2.0" with result {Success=false, "No
		// update available"} becomes success with NewVersion "1.2.0" if it was unset; a first
		// install keeps the failure.
		if (!result.Success && installed != null && result.ErrorMessage == "No update available")
		{
			// Re-running the portal install against an already-current version is a no-op, not a failure.
			result.Success = true;
			result.ErrorMessage = null;
			result.NewVersion ??= installed;
		}
		return result;
	}

	/// <summary>Sets the workload's CLI arguments and whether the supervisor runs it.</summary>
	public async Task ConfigureAsync(string workloadId, string? arguments, bool enabled, bool? enableAutoRestart = null)
	{
		await workloadRegistry.UpdateWorkloadDefinitionAsync(workloadId, def =>
		{
			// Null arguments are stored as an empty string, and surrounding whitespace is trimmed.
			def.Arguments = arguments?.Trim() ?? string.Empty;
			def.Enabled = enabled;
			if (enableAutoRestart.HasValue)
				def.EnableAutoRestart = enableAutoRestart.Value;
		});
		// Logs the untrimmed arguments as passed in; auto-restart shows "unchanged" when no value
		// was given.
		logger.LogInformation("Configured {WorkloadId}: enabled={Enabled} autoRestart={AutoRestart} arguments=\"{Arguments}\"",
			workloadId, enabled, enableAutoRestart?.ToString() ?? "unchanged", arguments);
	}
}
