/*
 * Carries what an update check found for one workload: its installed and offered versions,
 * channel, package source, required dependencies and status flags. UpdateAvailable is recomputed
 * from the two version strings on every read.
 */
using System.Collections.Generic;

namespace DRADEREX.Eclipse.Updates
{
    public class WorkloadUpdateInfo
    {
        public string WorkloadId { get; set; } = "";
        /// <summary>
        /// Starts as null despite the non-nullable type, and UpdateAvailable treats null like
        /// empty.
        /// </summary>
        public string CurrentVersion { get; set; } = null!;
        public string AvailableVersion { get; set; } = null!;
        public string Channel { get; set; } = "stable";
        public NuGetPackageInfo? PackageInfo { get; set; }
        public string? PackageUrl { get; set; }
        public Dictionary<string, string> RequiredDependencies { get; set; } = [];

        /// <summary>Backpack reports this durable key while its workload manager owns the
        /// install and upgrade lifecycle.</summary>
        public bool IsExternallyManaged { get; set; }

        /// <summary>Workload's license lacks the product entitlement (Backpack has no Access).</summary>
        public bool NotEntitled { get; set; }

        public bool UpdateCheckFailed { get; set; }

        public string? StatusDetail { get; set; }

        public bool UpdateAvailable
        {
            get
            {
                // A missing or unparsable version yields false rather than an error. Only a
                // strictly newer available version returns true, so equal versions give false.
                if (string.IsNullOrEmpty(AvailableVersion) || string.IsNullOrEmpty(CurrentVersion))
                    return false;

                if (!SemanticVersion.TryParse(AvailableVersion, out var available) || available == null)
                    return false;
                if (!SemanticVersion.TryParse(CurrentVersion, out var current) || current == null)
                    return false;

                return available.CompareTo(current) > 0;
            }
        }
    }
}
