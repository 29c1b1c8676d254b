/*
 * Holds a fixed table of 23 well-known IPv4 multicast groups, built once into WellKnownGroups when
 * the class is first used. Lookup scans that table for an exact address string. IdentifyProtocol
 * prefers the table's Protocol, then falls back to the UDP destination port, and finally to a
 * check for the 239. prefix. GetPresets returns a separate hand-written list of 19 groups on each
 * call. It is not derived from the table, and several of its names and descriptions differ from
 * the table's.
 */
namespace TelvoMex.Core.Multicast;

/// <summary>
/// A well-known multicast group with its protocol and description.
/// </summary>
public record MulticastGroupInfo(
    string Address,
    string Name,
    string Protocol,
    string Description);

/// <summary>
/// Database of well-known multicast groups used by network protocols.
/// </summary>
public static class MulticastGroupDatabase
{
    /// <summary>
    /// SetCount makes the list 23 long, filled with nulls, so that its backing array can be written
    /// by index through the span. The span must not be used after any later change to the list's
    /// size.
    /// </summary>
    private static List<MulticastGroupInfo> BuildDatabase()
    {
        // Must equal the number of slots assigned below, 0 through 22. A larger value leaves null
        // entries that would make Lookup throw when it reads g.Address. A smaller value makes the
        // extra assignments throw.
        int count = 23;
        var list = new List<MulticastGroupInfo>(count);
        System.Runtime.InteropServices.CollectionsMarshal.SetCount(list, count);
        var s = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(list);
        s[0] = new MulticastGroupInfo("224.0.0.1", "All Hosts", "IGMP", "All systems on this subnet");
        s[1] = new MulticastGroupInfo("224.0.0.2", "All Routers", "Router", "All multicast-capable routers");
        s[2] = new MulticastGroupInfo("224.0.0.3", "Unassigned", "—", "");
        s[3] = new MulticastGroupInfo("224.0.0.4", "DVMRP", "DVMRP", "Distance Vector Multicast Routing Protocol");
        s[4] = new MulticastGroupInfo("224.0.0.5", "OSPF All Routers", "OSPF", "All OSPF routers");
        s[5] = new MulticastGroupInfo("224.0.0.6", "OSPF DR", "OSPF", "OSPF Designated Routers");
        s[6] = new MulticastGroupInfo("224.0.0.9", "RIPv2", "RIP", "RIP version 2");
        s[7] = new MulticastGroupInfo("224.0.0.10", "EIGRP", "EIGRP", "Cisco EIGRP");
        s[8] = new MulticastGroupInfo("224.0.0.13", "PIM All Routers", "PIM", "Protocol Independent Multicast");
        s[9] = new MulticastGroupInfo("224.0.0.14", "RSVP", "RSVP", "Resource Reservation Protocol");
        s[10] = new MulticastGroupInfo("224.0.0.18", "VRRP", "VRRP", "Virtual Router Redundancy Protocol");
        s[11] = new MulticastGroupInfo("224.0.0.22", "IGMPv3", "IGMP", "IGMPv3 Membership Reports");
        s[12] = new MulticastGroupInfo("224.0.0.102", "HSRP v2", "HSRP", "Cisco HSRP version 2");
        s[13] = new MulticastGroupInfo("224.0.0.251", "mDNS", "mDNS", "Multicast DNS (Bonjour/Avahi)");
        s[14] = new MulticastGroupInfo("224.0.0.252", "LLMNR", "LLMNR", "Link-Local Multicast Name Resolution");
        s[15] = new MulticastGroupInfo("224.0.0.253", "Teredo", "Teredo", "Teredo tunneling");
        s[16] = new MulticastGroupInfo("224.0.1.1", "NTP", "NTP", "Network Time Protocol");
        s[17] = new MulticastGroupInfo("224.0.1.39", "Cisco RP Announce", "Auto-RP", "Cisco Auto-RP candidate RP announcements");
        s[18] = new MulticastGroupInfo("224.0.1.40", "Cisco RP Discovery", "Auto-RP", "Cisco Auto-RP mapping agent discovery");
        s[19] = new MulticastGroupInfo("224.0.1.116", "SpectraLink PTT", "SpectraLink", "SpectraLink wireless Push-to-Talk");
        s[20] = new MulticastGroupInfo("239.0.1.2", "InformaCast", "InformaCast", "Singlewire InformaCast default paging");
        s[21] = new MulticastGroupInfo("239.255.255.250", "SSDP", "SSDP", "Simple Service Discovery (UPnP)");
        s[22] = new MulticastGroupInfo("239.255.255.253", "SLP", "SLP", "Service Location Protocol");
        return list;
    }

    /// <summary>Well-known multicast groups and their protocols.</summary>
    public static IReadOnlyList<MulticastGroupInfo> WellKnownGroups { get; } = BuildDatabase();

    /// <summary>
    /// Look up a group address against the well-known database.
    /// Returns null if the group is not recognized.
    /// </summary>
    public static MulticastGroupInfo? Lookup(string groupAddress)
    {
        foreach (var g in WellKnownGroups)
        {
            if (g.Address == groupAddress)
                return g;
        }
        // Unknown addresses, and a null argument, return null here.
        return null;
    }

    /// <summary>
    /// Identify the likely protocol from a UDP destination port + multicast group.
    /// Combines port-based and group-based heuristics.
    /// </summary>
    public static string IdentifyProtocol(string groupAddress, int destPort)
    {
        // Check group first — most specific
        var known = Lookup(groupAddress);
        if (known is not null) return known.Protocol;

        // Fall back to port-based identification
        return destPort switch
        {
            5353 => "mDNS",
            5355 => "LLMNR",
            1900 => "SSDP/UPnP",
            427 => "SLP",
            520 => "RIPv2",
            521 => "RIPng",
            1985 => "HSRP",
            3222 => "GLBP",
            5004 => "RTP Media",
            5005 => "RTP Media",
            9522 => "AllJoyn",
            _ => groupAddress.StartsWith("239.") ? "Application (239.x)" : "Unknown",
        };
    }

    /// <summary>
    /// Preset multicast groups for quick-join in join/leave UI.
    /// </summary>
    public static List<MulticastGroupInfo> GetPresets() =>
    [
        new("224.0.0.1", "All Hosts", "IGMP", "All systems on this subnet (TTL=1)"),
        new("224.0.0.2", "All Routers", "Router", "All multicast-capable routers"),
        new("224.0.0.5", "OSPF All Routers", "OSPF", "OSPF Hello/LSA to all OSPF routers"),
        new("224.0.0.6", "OSPF DR", "OSPF", "OSPF to Designated Routers"),
        new("224.0.0.9", "RIPv2", "RIP", "RIP version 2 routing updates"),
        new("224.0.0.10", "EIGRP", "EIGRP", "Cisco EIGRP routing updates"),
        new("224.0.0.13", "PIM", "PIM", "Protocol Independent Multicast"),
        new("224.0.0.18", "VRRP", "VRRP", "Virtual Router Redundancy Protocol"),
        new("224.0.0.22", "IGMPv3", "IGMP", "IGMPv3 membership reports"),
        new("224.0.0.102", "HSRP v2", "HSRP", "Cisco Hot Standby Router Protocol v2"),
        new("224.0.0.251", "mDNS", "mDNS", "Multicast DNS (Bonjour/Avahi)"),
        new("224.0.0.252", "LLMNR", "LLMNR", "Link-Local Multicast Name Resolution"),
        new("224.0.1.1", "NTP", "NTP", "Network Time Protocol"),
        new("224.0.1.39", "Cisco RP Announce", "Auto-RP", "Cisco Auto-RP announcements"),
        new("224.0.1.40", "Cisco RP Discovery", "Auto-RP", "Cisco Auto-RP discovery"),
        new("224.0.1.116", "SpectraLink PTT", "SpectraLink", "SpectraLink Push-to-Talk"),
        new("239.0.1.2", "InformaCast Paging", "InformaCast", "Singlewire InformaCast default paging"),
        new("239.255.255.250", "SSDP", "SSDP", "Simple Service Discovery Protocol (UPnP)"),
        new("239.255.255.253", "SLP", "SLP", "Service Location Protocol"),
    ];
}
