using System;
using System.Collections.Generic;
using System.Linq;

namespace TelvoMex.Platform.Abstractions;

/// <summary>
/// Decides whether a host has more than one way off its own subnets — more than one default route,
/// so the OS and the application can choose a path that is not the obvious one.
/// </summary>
/// <remarks>
/// <para>
/// This is a pure, stateless function over the default gateways of both address families. It
/// <i>reports</i> — "this host holds two default routes, here they are" — and leaves the conclusion
/// to the operator. A laptop on Ethernet and Wi-Fi at once or a VPN that holds the default route
/// both show up here, and neither is presumed to be a mistake.
/// </para>
/// <para>
/// It lives in the portable assembly and takes the gateway lists as plain inputs so every platform
/// implementation shares one rule.
/// </para>
/// </remarks>
public static class MultihomingAssessor
{
    /// <summary>Headline for a host holding default routes through more than one interface.</summary>
    public const string MultiHomedHeadline = "DUAL-HOMED";

    /// <summary>
    /// Headline for a host where a default route was reported but the platform could not say
    /// <i>which</i> interface holds it.
    /// </summary>
    public const string PossiblyMultiHomedHeadline = "POSSIBLY DUAL-HOMED";

    /// <summary>Headline for a host with a single default route to a named interface.</summary>
    public const string SinglePathHeadline = "SINGLE PATH";

    /// <summary>Headline for a host with no default route in either address family.</summary>
    public const string NoRouteHeadline = "NO DEFAULT ROUTE";

    /// <summary>Assesses the IPv4 and IPv6 default gateways together; either list may be null.</summary>
    public static MultihomingAssessment Assess(
        IReadOnlyList<DefaultGatewayInfo> ipv4Gateways,
        IReadOnlyList<DefaultGatewayInfo> ipv6Gateways)
    {
        // Null lists count as empty. IPv4 entries are added before IPv6, so an interface first
        // seen over IPv6 is listed after every IPv4 interface.
        var all = new List<DefaultGatewayInfo>();
        if (ipv4Gateways is not null) all.AddRange(ipv4Gateways);
        if (ipv6Gateways is not null) all.AddRange(ipv6Gateways);

        // Group by interface, preserve the order the OS reported gateways in, and keep unattributed
        // gateways separate: "no interface name" is a statement about the data, not a kind of link.
        var interfaceOrder = new List<string>();
        // Names are compared ignoring case, so "eth0" and "ETH0" merge into one row under the
        // spelling seen first.
        var byInterface = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        var unattributed = new List<string>();

        foreach (var route in all)
        {
            // A null address becomes empty. An interface whose addresses are all empty still
            // counts as holding a route; it is listed by name only, with no parentheses.
            var address = route.Address?.Trim() ?? string.Empty;
            // A gateway with a blank interface name goes to the unattributed list. If it has no
            // address either, it is dropped entirely.
            if (string.IsNullOrWhiteSpace(route.InterfaceName))
            {
                // Addresses are de-duplicated ignoring case, so one gateway reported twice is
                // listed once.
                if (address.Length > 0 && !unattributed.Contains(address, StringComparer.OrdinalIgnoreCase))
                    unattributed.Add(address);
                continue;
            }

            if (!byInterface.TryGetValue(route.InterfaceName, out var addresses))
            {
                addresses = new List<string>();
                byInterface[route.InterfaceName] = addresses;
                interfaceOrder.Add(route.InterfaceName);
            }
            if (address.Length > 0 && !addresses.Contains(address, StringComparer.OrdinalIgnoreCase))
                addresses.Add(address);
        }

        // Reached when nothing survived grouping, including when every entry lacked both a name
        // and an address.
        if (interfaceOrder.Count == 0 && unattributed.Count == 0)
        {
            return new MultihomingAssessment(
                MultihomingVerdict.NoDefaultRoute,
                NoRouteHeadline,
                "No interface holds a default route in either address family — this host has no " +
                "configured way off its own subnets, or the routing table could not be read.",
                EmptyNames);
        }

        // The returned set is also case-insensitive, matching the grouping above.
        var interfaces = new HashSet<string>(interfaceOrder, StringComparer.OrdinalIgnoreCase);
        var breakdown = interfaceOrder
            .Select(name => byInterface[name].Count == 0
                ? name
                : $"{name} ({string.Join(", ", byInterface[name])})")
            .ToList();

        var unattributedNote = unattributed.Count == 0
            ? string.Empty
            : $" {(unattributed.Count == 1 ? "A further default route" : "Further default routes")} " +
              $"({string.Join(", ", unattributed)}) {(unattributed.Count == 1 ? "was" : "were")} found " +
              $"without an interface name, so {(unattributed.Count == 1 ? "it" : "they")} cannot be " +
              "attributed to a row above.";

        // Two or more named interfaces decide MultiHomed whatever the unattributed routes say;
        // those only add the note.
        if (interfaceOrder.Count >= 2)
        {
            return new MultihomingAssessment(
                MultihomingVerdict.MultiHomed,
                MultiHomedHeadline,
                $"{interfaceOrder.Count} interfaces hold a default route: {string.Join(", ", breakdown)}. " +
                "Traffic can leave by more than one path, and which one it takes is the OS's choice." +
                unattributedNote,
                interfaces);
        }

        if (unattributed.Count > 0)
        {
            // Zero named interfaces leaves breakdown empty, which is why breakdown[0] is guarded
            // by Count == 1.
            var known = interfaceOrder.Count == 1
                ? $"One interface holds a default route: {breakdown[0]}. "
                : string.Empty;
            return new MultihomingAssessment(
                MultihomingVerdict.PossiblyMultiHomed,
                PossiblyMultiHomedHeadline,
                $"{known}{(unattributed.Count == 1 ? "A default route" : $"{unattributed.Count} default routes")} " +
                $"({string.Join(", ", unattributed)}) {(unattributed.Count == 1 ? "was" : "were")} found " +
                "without an interface name — the platform reported the gateway but not which interface " +
                "reaches it, so this host may or may not have a second way out, and neither answer " +
                "would be evidence.",
                interfaces);
        }

        // Here exactly one named interface exists and nothing is unattributed, so breakdown[0]
        // exists.
        return new MultihomingAssessment(
            MultihomingVerdict.SinglePath,
            SinglePathHeadline,
            $"One interface holds a default route: {breakdown[0]}.",
            interfaces);
    }

    /// <summary>
    /// A single shared empty set is returned for NoDefaultRoute; nothing here mutates it.
    /// </summary>
    private static readonly IReadOnlySet<string> EmptyNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
}
