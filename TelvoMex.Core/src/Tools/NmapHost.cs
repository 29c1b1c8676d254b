namespace TelvoMex.Core.Tools;

/// <summary>One <c>&lt;host&gt;</c> of an Nmap XML report.</summary>
/// <param name="Address">The host's IP address (its first <c>ipv4</c>/<c>ipv6</c> address).</param>
/// <param name="State">up, down or unknown.</param>
/// <param name="Hostnames">The names Nmap printed for it; empty under <c>-n</c>.</param>
/// <param name="MacAddress">The MAC Nmap saw on the local segment, when it saw one.</param>
/// <param name="Ports">Every port row reported, open or not.</param>
public sealed record NmapHost(
    string Address,
    string State,
    IReadOnlyList<string> Hostnames,
    string? MacAddress,
    IReadOnlyList<NmapPort> Ports)
{
    public bool IsUp => State == "up";

    /// <summary>The open ports only.</summary>
    public IEnumerable<NmapPort> OpenPorts => Ports.Where(p => p.IsOpen);
}
