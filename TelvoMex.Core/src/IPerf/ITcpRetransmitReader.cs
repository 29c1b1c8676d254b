using System.Net.Sockets;

namespace TelvoMex.Core.IPerf;

/// <summary>
/// Reads the kernel's cumulative count of retransmitted TCP segments for one
/// connected socket. Implemented per platform; <see cref="UnsupportedTcpRetransmitReader"/>
/// answers where no tested reader exists.
/// </summary>
public interface ITcpRetransmitReader
{
    /// <summary>True when this platform's reader can produce a figure at all.</summary>
    bool IsSupported { get; }

    /// <summary>
    /// One sentence saying what the retransmit figure is on this platform (or why
    /// there is none), disclosed once per run.
    /// </summary>
    string CapabilityDescription { get; }

    /// <summary>
    /// The socket's cumulative retransmitted-segment count, or null when it could not
    /// be read — never a 0 that was not measured.
    /// </summary>
    long? TryReadRetransmittedSegments(Socket socket);
}
