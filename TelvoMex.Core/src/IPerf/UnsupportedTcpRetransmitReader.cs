using System.Net.Sockets;

namespace TelvoMex.Core.IPerf;

/// <summary>
/// Answers for every platform without a tested reader — "not produceable,"
/// not "zero retransmits."
/// </summary>
public sealed class UnsupportedTcpRetransmitReader : ITcpRetransmitReader
{
    /// <summary>
    /// This is the only instance, because the constructor is private.
    /// </summary>
    public static UnsupportedTcpRetransmitReader Instance { get; } = new();

    private UnsupportedTcpRetransmitReader()
    {
	}

    public bool IsSupported => false;

    public string CapabilityDescription =>
        "TCP retransmits are not available on this platform — the run reports no retransmit figure rather than a 0 it did not measure.";

    /// <summary>
    /// Returns null rather than 0, so callers treat the figure as absent.
    /// </summary>
    public long? TryReadRetransmittedSegments(Socket socket) => null;
}
