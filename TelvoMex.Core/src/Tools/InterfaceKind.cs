/*
 * Interface categories, from physical ports to VLANs, bundles, tunnels and logical interfaces.
 */
namespace TelvoMex.Core.Tools
{
    public enum InterfaceKind
    {
        Physical = 0,
        Vlan,
        PortChannel,
        Loopback,
        Tunnel,
        Management,
        Overlay,
        Discard,
        Logical
    }
}
