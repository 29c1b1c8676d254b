namespace TelvoMex.Platform.Abstractions;

/// <summary>
/// One VPN adapter's status; all four values are required, with no defaults.
/// </summary>
public record VpnAdapterInfo(
    string Name,
    string Type,
    bool IsConnected,
    string RemoteAddress)
{
    /// <summary>The same value as <see cref="Type"/>.</summary>
    public string VpnType => Type;

    /// <summary>The same value as <see cref="Name"/>.</summary>
    public string InterfaceName => Name;
}
