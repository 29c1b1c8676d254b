using System.Linq;
using System.Reflection;

namespace TelvoMex.App;

/// <summary>
/// Build versioning — exposes the assembly's informational and file
/// versions as runtime strings the app can show to the user.
/// </summary>
public static class BuildInfo
{
    /// <summary>
    /// All version data comes from this assembly's attributes, so the values follow the App
    /// project's build settings.
    /// </summary>
    private static readonly Assembly _assembly = typeof(BuildInfo).Assembly;

    /// <summary>
    /// Informational version string of the assembly, or
    /// <c>"unknown"</c> when the attribute is missing.
    /// </summary>
    public static string Version
    {
        get
        {
            var attr = _assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
            return attr?.InformationalVersion ?? "unknown";
        }
    }

    /// <summary>
    /// 4-segment file version, e.g. <c>"0.3.0.516"</c>, or
    /// <c>"0.0.0.0"</c> when the attribute is missing.
    /// </summary>
    public static string FileVersion
    {
        get
        {
            var attr = _assembly.GetCustomAttribute<AssemblyFileVersionAttribute>();
            return attr?.Version ?? "0.0.0.0";
        }
    }

    /// <summary>
    /// SemVer-only part of <see cref="Version"/>, e.g.
    /// <c>"0.3.0"</c> — everything before the first <c>'+'</c>.
    /// </summary>
    public static string SemVer => Version.Split('+')[0];

    /// <summary>
    /// User-visible "version + build" string. Format:
    /// <c>"v0.3.0 build 516"</c> when <see cref="FileVersion"/> has a
    /// 4th segment, otherwise the bare <c>"v0.3.0"</c>.
    /// </summary>
    public static string BuildId => FormatBuildId(Version, FileVersion);

    /// <summary>
    /// Formats a <c>(informationalVersion, fileVersion)</c> pair into the
    /// user-visible <c>"v&lt;semver&gt; build &lt;N&gt;"</c> shape.
    /// </summary>
    public static string FormatBuildId(string informationalVersion, string fileVersion)
    {
        // The text after '+' is build metadata; for example "0.3.0+abc" gives "0.3.0".
        var semver = informationalVersion.Split('+')[0];
        var parts = fileVersion.Split('.');
        // A fourth segment that is present but empty, as in "0.3.0.", falls back to the bare
        // "v0.3.0".
        if (parts.Length >= 4 && !string.IsNullOrEmpty(parts[3]))
            return "v" + semver + " build " + parts[3];
        return "v" + semver;
    }

    /// <summary>
    /// Optional geolocation API key, embedded at build time through the
    /// <c>IpApiKey</c> AssemblyMetadata attribute.
    ///
    /// <para>
    /// Returns <c>null</c> when no API key is embedded.
    /// </para>
    /// </summary>
    public static string? IpApiKey
    {
        get
        {
            var attr = typeof(BuildInfo).Assembly
                .GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == "IpApiKey");
            // Whitespace or empty metadata counts as no key, so callers get null rather than a
            // blank string.
            return string.IsNullOrWhiteSpace(attr?.Value) ? null : attr.Value;
        }
    }
}
