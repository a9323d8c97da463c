/*
 * Mutable description of one downloadable package build. Its strings default to empty rather than
 * null, and SemanticVersion defaults to a 0.0.0 instance.
 */
using System;

namespace DRADEREX.Eclipse.Updates
{
    public class NuGetPackageInfo
    {
        public string PackageId { get; set; } = "";
        public string Version { get; set; } = "";
        public SemanticVersion SemanticVersion { get; set; } = new();
        public string Description { get; set; } = "";
        public string DownloadUrl { get; set; } = "";
        public DateTime Published { get; set; }
        public long PackageSize { get; set; }
        /// <summary>
        /// Holds a base64 digest. PortalPackageSource sets it together with HashAlgorithm, or
        /// leaves both empty.
        /// </summary>
        public string PackageHash { get; set; } = "";
        public string HashAlgorithm { get; set; } = "";
    }
}
