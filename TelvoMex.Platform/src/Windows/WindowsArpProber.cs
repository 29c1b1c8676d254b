/*
 * Resolves an IPv4 address to a MAC address through the IP Helper SendARP call, made synchronously
 * and wrapped in a completed task. Unparseable or non-IPv4 input, a nonzero status, or a length
 * other than six bytes all give NoResponse.
 */
using System.Net;
using System.Net.Sockets;
using TelvoMex.Platform.Abstractions;

namespace TelvoMex.Platform.Windows;

/// <summary>
/// Windows ARP prober that uses the Windows IP Helper API.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsArpProber : ArpProberBase
{
    [System.Runtime.InteropServices.DllImport("iphlpapi.dll", ExactSpelling = true)]
    private static extern uint SendARP(uint destIp, uint srcIp, byte[] pMacAddr, ref uint phyAddrLen);

    public WindowsArpProber(IPlatformNetwork network) : base(network)
    {
    }

    /// <inheritdoc />
    public override Task<ArpProbeResult> ResolveAsync(string ipAddress, CancellationToken ct = default)
    {
        if (!IPAddress.TryParse(ipAddress, out IPAddress? address) || address.AddressFamily != AddressFamily.InterNetwork)
        {
            return Task.FromResult(ArpProbeResult.NoResponse);
        }

        uint destIp = BitConverter.ToUInt32(address.GetAddressBytes(), 0);
        byte[] macAddr = new byte[6];
        // Goes in as the buffer size and comes back as the number of bytes SendARP wrote.
        uint macAddrLen = (uint)macAddr.Length;

        uint result = SendARP(destIp, 0, macAddr, ref macAddrLen);

        if (result == 0 && macAddrLen == 6)
        {
            // Six bytes become uppercase hex pairs joined by colons, for example
            // 00:1A:2B:3C:4D:5E.
            string mac = string.Join(":", macAddr.Select(b => b.ToString("X2")));
            return Task.FromResult(ArpProbeResult.Resolved(mac));
        }

        return Task.FromResult(ArpProbeResult.NoResponse);
    }
}
