using System;
using DRADEREX.Eclipse.Models.Licensing;

namespace DRADEREX.Eclipse.Updates
{
    /// <summary>
    /// Adapts the portal's <see cref="PortalBuildInfo"/> (one build per release channel) into the
    /// <see cref="NuGetPackageInfo"/> shape the update services consume.
    /// </summary>
    public static class PortalPackageSource
    {
        /// <summary>
        /// Converts a portal build to a <see cref="NuGetPackageInfo"/>. Returns null when the build is not
        /// available for download or its version cannot be parsed.
        /// </summary>
        public static NuGetPackageInfo? ToPackageInfo(PortalBuildInfo? build, string packageId)
        {
            // Unavailable builds and builds without a package URL produce no package.
            if (build == null || !build.Available || string.IsNullOrWhiteSpace(build.PackageUrl))
                return null;

            // Version: taken from the package's blob name (via ResolveVersion), else the portal's displayed label.
            var version = ResolveVersion(build.Version, build.PackageUrl, packageId);
            // The version must parse as a semantic version; the portal label may be free text, and
            // a label that fails here drops the build.
            if (string.IsNullOrWhiteSpace(version) || !SemanticVersion.TryParse(version, out var semanticVersion) || semanticVersion == null)
                return null;

            var package = new NuGetPackageInfo
            {
                PackageId = packageId,
                Version = version,
                SemanticVersion = semanticVersion,
                DownloadUrl = build.PackageUrl,
                Description = build.ReleaseNotes ?? "",
                Published = build.BuildDate ?? DateTime.MinValue
            };

            // The portal serves the nupkg's SHA256 as hex; convert it to base64 to match the nupkg
            // "packageHash" format. Absent/invalid → left empty.
            var base64Hash = HexToBase64(build.Sha256);
            // A bad or absent checksum still returns the package, only without a hash.
            if (base64Hash != null)
            {
                package.PackageHash = base64Hash;
                package.HashAlgorithm = "SHA256";
            }

            return package;
        }

        /// <summary>
        /// Version for a portal package: the version encoded in the nupkg's blob name
        /// (via <see cref="VersionFromBlobName"/>) when the nupkg is laid out per the convention,
        /// else the portal's displayed label. Returns null when neither yields a version.
        /// </summary>
        public static string? ResolveVersion(string? portalVersion, string? packageUrl, string packageId)
        {
            // The blob name wins over the portal label, so a label that disagrees with the file
            // name is ignored.
            var fromBlob = VersionFromBlobName(packageUrl, packageId);
            if (fromBlob != null)
                return fromBlob;

            if (!string.IsNullOrWhiteSpace(portalVersion))
                return portalVersion.Trim();

            return null;
        }

        /// <summary>
        /// Derives the build version from a <c>PackageUrl</c> whose blob name follows the convention
        /// "{packageId}.{version}.nupkg". Returns null when the package is not laid out
        /// that way or the middle segment is not a valid semantic version.
        /// </summary>
        internal static string? VersionFromBlobName(string? packageUrl, string packageId)
        {
            if (string.IsNullOrWhiteSpace(packageUrl) || string.IsNullOrWhiteSpace(packageId))
                return null;

            // The blob name is the final path segment before the '?'.
            var pathPart = packageUrl;
            // Query strings often carry slashes or dots, so they are cut off before the last slash
            // is looked up.
            var queryIndex = pathPart.IndexOf('?');
            if (queryIndex >= 0)
                pathPart = pathPart.Substring(0, queryIndex);

            // No slash gives -1, so the whole remaining string is treated as the blob name.
            var slash = pathPart.LastIndexOf('/');
            // Unescaping handles encoded characters in the name, for example "%2B" in a version
            // becomes "+".
            var blobName = Uri.UnescapeDataString(pathPart.Substring(slash + 1));

            var prefix = packageId + ".";
            const string suffix = ".nupkg";
            // Prefix and suffix match ignoring case, and the length check rejects
            // "{id}..nupkg"-style names with nothing between them.
            if (!blobName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ||
                !blobName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase) ||
                blobName.Length <= prefix.Length + suffix.Length)
                return null;

            // For "Pkg.5.20.4.nupkg" with id "Pkg" this yields "5.20.4".
            var middle = blobName[prefix.Length..^suffix.Length];
            return SemanticVersion.TryParse(middle, out var parsed) && parsed != null ? middle : null;
        }

        /// <summary>
        /// Converts a SHA256 hash given as hex (the portal's transport form) to base64 (the
        /// "packageHash" form). Returns null when the input is absent or not a 32-byte hex string. Uses the
        /// BCL's <see cref="Convert.FromHexString(string)"/> and <see cref="Convert.ToBase64String(byte[])"/>.
        /// </summary>
        public static string? HexToBase64(string? hex)
        {
            if (string.IsNullOrWhiteSpace(hex))
                return null;

            hex = hex.Trim();
            // 64 hex characters equal 32 bytes, the SHA256 length; other lengths are rejected
            // before decoding.
            if (hex.Length != 64)
                return null; // not a 32-byte SHA256 digest

            try
            {
                // 32 bytes encode to a 44-character base64 string ending in one "=".
                return Convert.ToBase64String(Convert.FromHexString(hex));
            }
            catch (FormatException)
            {
                // Not valid hex.
                return null;
            }
        }
    }
}
