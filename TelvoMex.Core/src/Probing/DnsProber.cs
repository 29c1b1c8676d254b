using System.Net;
using System.Net.Sockets;

namespace TelvoMex.Core.Probing;

/// <summary>
/// Sends one DNS query over UDP and reports healthy on any reply; a missing reply surfaces as
/// cancellation or a socket error from the caller's token.
/// </summary>
public static class DnsProber
{
    public static async Task<ServiceVerificationResult> ProbeAsync(string ip, CancellationToken ct)
    {
        // Minimal A-record query for example.com
        var query = BuildMinimalAQuery();
        // Throws FormatException on a malformed address; the client is created for the parsed
        // family so IPv6 targets work.
        var targetAddress = IPAddress.Parse(ip);

        using var udp = new UdpClient(targetAddress.AddressFamily);
        udp.Connect(targetAddress, 53);

        await udp.SendAsync(query, ct);
        // The reply is not parsed or matched to the transaction ID, so any datagram from the
        // server counts.
        var result = await udp.ReceiveAsync(ct); // just check we get *any* response

        return new ServiceVerificationResult(
            Tls: null,
            Http: null,
            Banner: $"DNS {result.Buffer.Length}b",
            Status: ServiceHealth.Healthy
        );
    }

    /// <summary>
    /// A fixed query with recursion desired; the transaction ID is constant across calls.
    /// </summary>
    internal static byte[] BuildMinimalAQuery()
    {
        return new byte[]
        {
            0xAB,0xCD, // Transaction ID
            0x01,0x00, // Standard query
            0x00,0x01, // 1 question
            0x00,0x00, // 0 answer RRs
            0x00,0x00, // 0 authority
            0x00,0x00, // 0 additional
            0x07,0x65,0x78,0x61,0x6D,0x70,0x6C,0x65,0x03,0x63,0x6F,0x6D,0x00, // example.com
            0x00,0x01, // Type A
            0x00,0x01  // Class IN
        };
    }
}
