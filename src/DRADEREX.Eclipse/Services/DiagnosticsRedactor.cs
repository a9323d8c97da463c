using System.Text.RegularExpressions;

namespace DRADEREX.Eclipse.Services;

/// <summary>
/// Redacts secret-looking string properties in a store JSON document before it ships with a diagnostics bundle.
/// </summary>
internal static class DiagnosticsRedactor
{
    /// <summary>
    /// Replacement text written in place of a secret value; it is itself a plain string, so
    /// redacting twice leaves it unchanged.
    /// </summary>
    public const string Redacted = "[redacted]";

    // Matches any string-valued property. Whether to redact is decided per name and per value; an empty value
    // is always left alone.
    private static readonly Regex StringProperty = new(
        @"""(?<name>[^""\\]*)""(?<sep>\s*:\s*)""(?<value>(?:[^""\\]|\\.)*)""",
        RegexOptions.Compiled);

    // A secret stored as "password=..." inside a value rather than under its own secret-named property,
    // for example within a connection string value.
    private static readonly Regex InlinePassword = new(
        @"\b(password|pwd)\s*=", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly string[] SecretNameParts =
        ["password", "secret", "credential", "connectionstring"];

    // Suffix-only, so "KeyPath" stays readable while "ApiKey" still redacts. A bare "key" property is
    // likewise left alone.
    private static readonly string[] SecretNameSuffixes = ["key", "token", "pwd"];

    public static string RedactJson(string json)
    {
        return StringProperty.Replace(json, m =>
        {
            var name = m.Groups["name"].Value;
            var value = m.Groups["value"].Value;
            // An empty value is kept even under a secret name, so a blank password field still
            // shows as blank rather than as redacted.
            if (value.Length > 0 && (IsSecretName(name) || InlinePassword.IsMatch(value)))
                return $"\"{name}\"{m.Groups["sep"].Value}\"{Redacted}\"";
            return m.Value;
        });
    }

    public static bool IsSecretName(string name)
    {
        // Matching is case-insensitive; "ClientSecretId" redacts via "secret", and "ApiToken" via
        // the "token" suffix.
        return SecretNameParts.Any(p => name.Contains(p, StringComparison.OrdinalIgnoreCase))
            || (SecretNameSuffixes.Any(s => name.EndsWith(s, StringComparison.OrdinalIgnoreCase))
                && !name.Equals("key", StringComparison.OrdinalIgnoreCase));
    }
}
