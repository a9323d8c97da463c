using System;

namespace DRADEREX.Eclipse.Updates
{
    public class WorkloadUpdateResult
    {
        /// <summary>
        /// Defaults to empty rather than null so callers can read it without a check.
        /// </summary>
        public string WorkloadId { get; set; } = "";
        public bool Success { get; set; }
        public string? PreviousVersion { get; set; }
        public string? NewVersion { get; set; }
        public string? ErrorMessage { get; set; }
        /// <summary>
        /// Null when the update has not reached a completion time.
        /// </summary>
        public DateTime? CompletedAt { get; set; }

        /// <summary>
        /// True when a post-rollback service restart was skipped because an emergency stop
        /// nulled the installed version (and the paths blueprint) while the update was in
        /// flight. The failed update did not start the service, and a blind restart would
        /// launch the fresh binaries with no blueprint to load.
        /// </summary>
        public bool RollbackSkipped { get; set; }
    }
}
