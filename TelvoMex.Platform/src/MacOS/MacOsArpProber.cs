using System.Net;
using TelvoMex.Platform.Abstractions;

namespace TelvoMex.Platform.MacOS;

/// <summary>
/// ARP prober for macOS and every other non-Windows system: the kernel's neighbour table, read through
/// <see cref="IPlatformNetwork.GetArpTableAsync"/>.
/// </summary>
/// <remarks>
/// These systems give an unprivileged process no call that sends an ARP request and returns the answer,
/// so <see cref="ResolveAsync"/> is a passive probe: it takes a fresh table read — not the shared
/// snapshot — and reports what the kernel holds for the address now.
/// </remarks>
public sealed class MacOsArpProber : ArpProberBase
{
    public MacOsArpProber(IPlatformNetwork network) : base(network)
    {
    }

    /// <inheritdoc />
    public override async Task<ArpProbeResult> ResolveAsync(string ipAddress, CancellationToken ct = default)
    {
        if (!IPAddress.TryParse(ipAddress, out var address))
        {
            return ArpProbeResult.NoResponse;
        }

        var table = await GetTableAsync(forceFresh: true, ct).ConfigureAwait(false);
        if (!table.WasRead)
        {
            return ArpProbeResult.Unsupported(table.UnavailableReason!);
        }

        return FindEntry(table.Entries, address)?.MacAddress is { Length: > 0 } mac
            ? ArpProbeResult.Resolved(mac)
            : ArpProbeResult.NoResponse;
    }
}
