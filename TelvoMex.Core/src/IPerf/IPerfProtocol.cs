namespace TelvoMex.Core.IPerf;

/// <summary>
/// The transport an iPerf test runs over. The values are the handshake byte
/// (<see cref="IPerfProtocolConstants.EncodeHandshake"/> writes them, the decoder
/// clamps to 0..1), so they must not be renumbered.
/// </summary>
public enum IPerfProtocol
{
    /// <summary>TCP bulk streams (iperf3's default).</summary>
    Tcp = 0,

    /// <summary>Paced UDP datagrams carrying iperf3's sequence/timestamp header (<c>-u</c>).</summary>
    Udp = 1,
}
