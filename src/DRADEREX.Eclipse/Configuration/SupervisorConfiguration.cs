/*
 * Options for the supervisor service: update checks, health and download timeouts, workload
 * restarts, directories, update channel and package feed, dev workloads, authentication, update
 * verification, the Eclipse Classic update helper and demo mode. The nested authentication,
 * restart and update verification objects start non-null, while Demo is null unless configured.
 * Restart limits appear twice: a top-level attempt count with a window in minutes, and
 * RestartConfiguration's attempt count with a TimeSpan window. SupervisorPaths builds the data
 * directory from the machine's common application data folder and places the config overrides file
 * inside it.
 */
using System;
using System.IO;

namespace DRADEREX.Eclipse.Configuration
{
    public class SupervisorConfiguration
    {
        /// <summary>
        /// Units are in the names: 30 minutes between update checks, and 600 seconds each for the
        /// health check and the download stall timeouts.
        /// </summary>
        public int UpdateCheckIntervalMinutes { get; set; } = 30;

        public int HealthCheckTimeoutSeconds { get; set; } = 600;

        public int PackageDownloadStallTimeoutSeconds { get; set; } = 600;

        public int WorkloadRestartDelaySeconds { get; set; } = 5;

        /// <summary>
        /// 0 means no limit, unless RestartConfiguration.MaxRestartAttempts sets one.
        /// </summary>
        public int MaxRestartAttempts { get; set; } = 0;

        public int RestartWindowMinutes { get; set; } = 10;

        /// <summary>
        /// As written, this default and StateDirectory are relative paths with no drive letter.
        /// </summary>
        public string WorkloadsDirectory { get; set; } = @"ProgramData\DRADEREX Controls\DRADEREX.Eclipse\Supervisor\Workloads";

        public string DefaultChannel { get; set; } = "production";

        public string NuGetFeedUrl { get; set; } = "https://packages.feed.example/v3/index.json";

        public string StateDirectory { get; set; } = @"ProgramData\DRADEREX Controls\DRADEREX.Eclipse\Supervisor";

        public bool UseDevWorkloads { get; set; } = false;

        public string DevWorkloadsFile { get; set; } = "local-workloads.json";

        public string BuildConfiguration { get; set; } = "Debug";

        public string BuildPlatform { get; set; } = "x64";

        public AuthenticationConfiguration Authentication { get; set; } = new();

        public string? DevelopmentBaseVersion { get; set; }

        public string? CompatibleVersionPattern { get; set; }

        public RestartConfiguration RestartConfiguration { get; set; } = new();

        /// <summary>
        /// The start-pending limit (200 seconds) defaults above the start timeout (120 seconds).
        /// </summary>
        public int ServiceStartTimeoutSeconds { get; set; } = 120;

        public int ServiceStartPendingMaxSeconds { get; set; } = 200;

        public UpdateVerificationConfiguration UpdateVerification { get; set; } = new();

        /// <summary>
        /// The Classic update helper named in the signal file for the Classic Supervisor to start.
        /// </summary>
        public string ClassicUpdateHelperPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "DRADEREX.Eclipse.ClassicUpdateHelper.exe");

        /// <summary>
        /// How long an Eclipse Classic update waits for the helper's next message, or for the
        /// user's answer to an intervention, before it fails.
        /// </summary>
        public int ClassicUpdateTimeoutSeconds { get; set; } = 600;

        public DemoConfiguration? Demo { get; set; }

        /// <summary>
        /// Gives false both when Demo is null and when its Enabled is false.
        /// </summary>
        public bool IsDemoMode => Demo?.Enabled == true;
    }

    public class UpdateVerificationConfiguration
    {
        /// <summary>
        /// Defaults: no rollback after start, a 60-second start verification, 2 start retries, and
        /// 120 seconds to verify each retry.
        /// </summary>
        public bool RollbackAfterStart { get; set; } = false;

        public int StartVerificationTimeoutSeconds { get; set; } = 60;

        public int StartRetryAttempts { get; set; } = 2;

        public int RetryVerificationTimeoutSeconds { get; set; } = 120;
    }

    public class RestartConfiguration
    {
        /// <summary>
        /// Has no initializer, so it is 0 unless configured; the top-level MaxRestartAttempts
        /// comment says a value set here applies when that one is 0.
        /// </summary>
        public int MaxRestartAttempts { get; set; }

        public RestartStrategy Strategy { get; set; } = RestartStrategy.ExponentialBackoff;

        /// <summary>
        /// These delays are TimeSpans, while the top-level settings use whole seconds and minutes.
        /// RestartWindow's 10-minute default matches RestartWindowMinutes.
        /// </summary>
        public TimeSpan InitialDelay { get; set; } = TimeSpan.FromSeconds(5);

        public TimeSpan MaxDelay { get; set; } = TimeSpan.FromMinutes(5);

        public double BackoffMultiplier { get; set; } = 2.0;

        public double JitterFactor { get; set; } = 0.2;

        public TimeSpan ResetAfter { get; set; } = TimeSpan.FromMinutes(30);

        public TimeSpan RestartWindow { get; set; } = TimeSpan.FromMinutes(10);
    }

    public class AuthenticationConfiguration
    {
        /// <summary>
        /// Enabled defaults to true, and both bypass flags below default to false, the opposite of
        /// the true defaults in SupervisorAuthorizationRequirement.
        /// </summary>
        public bool Enabled { get; set; } = true;

        public string? EclipseServerUrl { get; set; }

        public string? KeyDirectory { get; set; }

        public bool AllowGetWithoutAuth { get; set; } = false;

        public bool AllowLocalhostWithoutAuth { get; set; } = false;

        public int SsoSessionDurationHours { get; set; } = 8;
    }

    public static class SupervisorPaths
    {
        /// <summary>
        /// Static readonly, so it is computed once on first use of the class. ConfigOverridesPath
        /// depends on it and is declared after it, because static fields initialize in the order
        /// they are written.
        /// </summary>
        public static readonly string SupervisorDataDirectory =
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "DRADEREX Controls", "DRADEREX.Eclipse", "Supervisor");

        public static readonly string ConfigOverridesPath =
            Path.Combine(SupervisorDataDirectory, "config-overrides.json");
    }
}
