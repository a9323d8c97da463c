/*
 * Parses version text of the form Major.Minor.Build[.Revision][-label] into numbers plus an
 * optional label, and orders those versions. Parse throws on malformed input, and TryParse turns
 * any failure into false; PortalPackageSource relies on TryParse to check blob names and portal
 * labels. CompareTo compares the four numbers in turn and ranks a version without a label above
 * one with a label. Compatibility either requires the same Major and Minor or defers to a
 * VersionPattern.
 */
using System;

namespace DRADEREX.Eclipse.Updates
{
    public class SemanticVersion : IComparable<SemanticVersion>
    {
        public int Major { get; set; }
        public int Minor { get; set; }
        public int Build { get; set; }
        public int Revision { get; set; }
        /// <summary>
        /// Null when the text had no dash, otherwise the text after the first dash.
        /// </summary>
        public string? Prerelease { get; set; }

        public static SemanticVersion Parse(string version)
        {
            if (string.IsNullOrWhiteSpace(version))
                throw new ArgumentException("Version cannot be empty", nameof(version));

            var result = new SemanticVersion();

            // Everything after the first dash is the prerelease label
            var split = version.Split('-', 2);
            var mainVersion = split[0];

            if (split.Length > 1)
            {
                // For "5.20.4-beta-2" the label is "beta-2". Text ending in a dash gives an empty
                // label, which every check here treats like no label.
                result.Prerelease = split[1];
            }

            var parts = mainVersion.Split('.');
            // Fewer than three parts, such as "5.20", throws. Any parts after the fourth are
            // ignored.
            if (parts.Length < 3)
                throw new ArgumentException($"Invalid version format: {version}");

            if (!int.TryParse(parts[0], out var major))
                throw new ArgumentException($"Invalid version format: '{version}' - Major version component '{parts[0]}' is not a valid integer", nameof(version));
            result.Major = major;

            if (!int.TryParse(parts[1], out var minor))
                throw new ArgumentException($"Invalid version format: '{version}' - Minor version component '{parts[1]}' is not a valid integer", nameof(version));
            result.Minor = minor;

            if (!int.TryParse(parts[2], out var build))
                throw new ArgumentException($"Invalid version format: '{version}' - Build version component '{parts[2]}' is not a valid integer", nameof(version));
            result.Build = build;

            // A non-numeric fourth part is skipped and Revision stays 0, so "1.2.3.x" parses as
            // 1.2.3.
            if (parts.Length >= 4 && int.TryParse(parts[3], out var revision))
                result.Revision = revision;

            return result;
        }

        /// <summary>
        /// Every exception from Parse becomes false with result null, including the one thrown for
        /// null or blank input.
        /// </summary>
        public static bool TryParse(string version, out SemanticVersion? result)
        {
            result = null;
            try
            {
                result = Parse(version);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Build, Revision and label play no part, so 5.20.4-beta is compatible with 5.20.9.
        /// </summary>
        public bool IsCompatibleWith(SemanticVersion supervisorVersion)
        {
            return Major == supervisorVersion.Major && Minor == supervisorVersion.Minor;
        }

        public bool IsCompatibleWith(VersionPattern pattern)
        {
            return pattern.Matches(this);
        }

        public bool MatchesChannel(string? channel)
        {
            // A blank or "stable" channel accepts only versions without a label. Any other channel
            // needs a label equal to it ignoring case, so "beta" matches "1.0.0-BETA" but not
            // "1.0.0-beta.1".
            if (string.IsNullOrWhiteSpace(channel) || channel.Equals("stable", StringComparison.OrdinalIgnoreCase))
                return string.IsNullOrEmpty(Prerelease);

            return string.Equals(Prerelease, channel, StringComparison.OrdinalIgnoreCase);
        }

        public int CompareTo(SemanticVersion? other)
        {
            // Null sorts below every instance.
            if (other == null) return 1;

            var majorCompare = Major.CompareTo(other.Major);
            if (majorCompare != 0) return majorCompare;

            var minorCompare = Minor.CompareTo(other.Minor);
            if (minorCompare != 0) return minorCompare;

            var buildCompare = Build.CompareTo(other.Build);
            if (buildCompare != 0) return buildCompare;

            var revisionCompare = Revision.CompareTo(other.Revision);
            if (revisionCompare != 0) return revisionCompare;

            // Prerelease versions are considered lower than stable versions
            if (string.IsNullOrEmpty(Prerelease) && !string.IsNullOrEmpty(other.Prerelease))
                return 1;
            if (!string.IsNullOrEmpty(Prerelease) && string.IsNullOrEmpty(other.Prerelease))
                return -1;

            if (string.IsNullOrEmpty(Prerelease) && string.IsNullOrEmpty(other.Prerelease))
                return 0;

            // Labels are compared as whole strings ignoring case, not part by part, so "rc10"
            // sorts before "rc2".
            return string.Compare(Prerelease, other.Prerelease, StringComparison.OrdinalIgnoreCase);
        }

        public override string ToString()
        {
            var version = Revision > 0 ? $"{Major}.{Minor}.{Build}.{Revision}" : $"{Major}.{Minor}.{Build}";
            if (!string.IsNullOrEmpty(Prerelease))
                version += $"-{Prerelease}";
            return version;
        }
    }
}
