using System;

namespace DRADEREX.Eclipse.Updates
{
    /// <summary>
    /// Represents a flexible version pattern that can match versions with wildcards.
    /// Formats: "Major.*", "Major.Minor", "Major.Minor.*" or "Major.Minor.Build"
    /// 
    /// Examples:
    ///   - "5.20.4": Matches any 5.20.4.x revision
    ///   - "5.20.*": Matches any 5.20.x build and revision
    ///   - "5.20": Matches any 5.20.x build and revision
    ///   - "5.*": Matches any 5.x version
    /// </summary>
    public class VersionPattern
    {
        /// <summary>
        /// Pattern keeps the raw input text; Minor and Build are null where the pattern has a
        /// wildcard or omits that part.
        /// </summary>
        public string Pattern { get; private set; } = "";
        public int Major { get; private set; }
        public int? Minor { get; private set; }
        public int? Build { get; private set; }

        /// <summary>
        /// Parse a version pattern string
        /// </summary>
        public static VersionPattern Parse(string pattern)
        {
            if (string.IsNullOrWhiteSpace(pattern))
                throw new ArgumentException("Pattern cannot be empty", nameof(pattern));

            // One-part input such as "5" fails here, so a bare major needs "5.*"; more than three
            // parts fail as well.
            var parts = pattern.Split('.');
            if (parts.Length < 2 || parts.Length > 3)
                throw new ArgumentException($"Invalid version pattern format: '{pattern}'. Expected 2 or 3 parts.", nameof(pattern));

            var result = new VersionPattern
            {
                Pattern = pattern
            };

            // Parse major (required)
            if (!int.TryParse(parts[0], out var major))
                throw new ArgumentException($"Major version must be numeric, got '{parts[0]}'", nameof(pattern));
            result.Major = major;

            // Parse minor (optional, can be *)
            if (parts[1] == "*")
            {
                // A minor wildcard ends parsing, so anything in a third part, such as "5.*.x", is
                // never checked.
                result.Minor = null;
                // Everything after is ignored
                return result;
            }

            if (!int.TryParse(parts[1], out var minor))
                throw new ArgumentException($"Minor version must be numeric or '*', got '{parts[1]}'", nameof(pattern));
            // With only two parts Build stays null, so "5.20" matches exactly what "5.20.*"
            // matches.
            result.Minor = minor;

            // Parse build (optional, can be * or omitted)
            if (parts.Length >= 3)
            {
                if (parts[2] == "*")
                {
                    result.Build = null;
                    return result;
                }

                if (!int.TryParse(parts[2], out var build))
                    throw new ArgumentException($"Build component must be numeric or '*', got '{parts[2]}'", nameof(pattern));
                result.Build = build;
            }

            return result;
        }

        /// <summary>
        /// Try to parse a version pattern without throwing
        /// </summary>
        public static bool TryParse(string pattern, out VersionPattern? result)
        {
            result = null;
            try
            {
                result = Parse(pattern);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Create a pattern from a version's Major.Minor
        /// Generates: "Major.Minor.*" (any build and revision)
        /// For a pattern that also fixes the build, use Parse() with explicit pattern
        /// </summary>
        public static VersionPattern FromVersion(SemanticVersion version)
        {
            // Always generate patterns ending in .* (any build and revision)
            // This allows matching builds of the same major.minor
            return new VersionPattern
            {
                Major = version.Major,
                Minor = version.Minor,
                Build = null,  // Pattern: Major.Minor.*
                Pattern = $"{version.Major}.{version.Minor}.*"
            };
        }

        /// <summary>
        /// Check if a version matches this pattern
        /// </summary>
        public bool Matches(SemanticVersion candidate)
        {
            // Major must always match
            if (candidate.Major != Major)
                return false;

            // If minor is specified, it must match
            if (Minor.HasValue && candidate.Minor != Minor.Value)
                return false;

            // If build is specified, it must match
            if (Build.HasValue && candidate.Build != Build.Value)
                return false;

            return true;
        }

        public override string ToString() => Pattern;
    }
}
