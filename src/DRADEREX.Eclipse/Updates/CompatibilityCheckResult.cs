/*
 * Gathers the issues from a compatibility check and derives pass or fail from their severities.
 */
using System.Collections.Generic;
using System.Linq;

namespace DRADEREX.Eclipse.Updates
{
    public class CompatibilityCheckResult
    {
        public List<CompatibilityIssue> Issues { get; } = [];

        /// <summary>
        /// An empty list passes, and only an issue with Error severity fails the check.
        /// </summary>
        public bool IsCompatible => !Issues.Any(i => i.Severity == CompatibilitySeverity.Error);
    }
}
