namespace TelvoMex.Core.IPerf;

/// <summary>
/// Which way the test's data flows, seen from the client. The values are the
/// handshake byte (the decoder clamps to 0..2), so they must not be renumbered.
/// </summary>
public enum IPerfDirection
{
    /// <summary>Client sends, server receives (iperf3's default).</summary>
    Upload = 0,

    /// <summary>Server sends, client receives (iperf3's <c>-R</c>/<c>--reverse</c>).</summary>
    Download = 1,

    /// <summary>Both at once on separate streams (iperf3's <c>--bidir</c>).</summary>
    Bidirectional = 2,
}
