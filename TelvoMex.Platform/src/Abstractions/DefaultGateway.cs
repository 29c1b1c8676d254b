using System.Net;
using System.Net.Sockets;

namespace TelvoMex.Platform.Abstractions;

/// <summary>
/// The rule every platform applies to a default-gateway list before returning it: each entry is a real
/// next hop (never the unspecified or a loopback address), of the asked-for family, listed once.
/// </summary>
public static class DefaultGateway
{
    /// <summary>Whether <paramref name="address"/> can be a next hop off this host.</summary>
    public static bool IsUsable(IPAddress address) =>
        !address.Equals(IPAddress.Any) && !address.Equals(IPAddress.IPv6Any) && !IPAddress.IsLoopback(address);

    /// <summary>
    /// Keeps the usable gateways of the chosen family, in the order given, each interface/address pair once.
    /// </summary>
    public static IReadOnlyList<DefaultGatewayInfo> Clean(IEnumerable<(string InterfaceName, IPAddress Address)> candidates, bool ipv6)
    {
        var family = ipv6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork;
        var seen = new HashSet<(string, string)>();
        var result = new List<DefaultGatewayInfo>();
        foreach (var (name, address) in candidates)
        {
            if (address.AddressFamily != family || !IsUsable(address))
            {
                continue;
            }

            var text = address.ToString();
            if (seen.Add((name, text)))
            {
                result.Add(new DefaultGatewayInfo(name, text));
            }
        }

        return result;
    }
}
