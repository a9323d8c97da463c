/*
 * Enumerations for activity kinds, their progress, log severity and supervisor health.
 */
namespace DRADEREX.Eclipse.Models.Telemetry;

public enum ActivityType
{
	Install,
	Update
}

public enum ActivityStatus
{
	InProgress,
	Completed,
	Failed
}

public enum ActivityLogSeverity
{
	Info,
	Warning,
	Error
}

public enum SupervisorHealthStatus
{
	Unknown,
	Healthy,
	Degraded,
	Unhealthy
}
