namespace TelvoMex.Core.GeoIp;

/// <summary>
/// Where a <see cref="GeoIpResult"/> came from.
/// </summary>
public enum GeoIpSource
{
    /// <summary>The online ip-api.com lookup (the default for a result).</summary>
    Online = 0,

    /// <summary>The offline snapshot embedded in the assembly.</summary>
    EmbeddedSnapshot = 1,
}
