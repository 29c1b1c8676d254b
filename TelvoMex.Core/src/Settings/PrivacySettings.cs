using TelvoMex.Core.Privacy;

namespace TelvoMex.Core.Settings;

/// <summary>
/// Local display privacy options.
/// </summary>
public sealed record PrivacySettings
{
    /// <summary>
    /// No initialiser, so this starts at WifiNetworkNameChoice's default value.
    /// </summary>
    public WifiNetworkNameChoice WifiNetworkName { get; init; }
}
