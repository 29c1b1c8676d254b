namespace TelvoMex.Core.IPerf;

/// <summary>
/// Thrown when the REMOTE iperf3 server refuses THIS client and closes the
/// control socket — for example because it is busy running another test
/// (<c>-44</c>) or rejects the connection for another reason. Distinct from an
/// OS connection refusal (the listener is simply not there) and from a socket
/// dying mid-run.
/// <para />
/// The remote's own words are kept verbatim in <see cref="IperfText"/>.
/// </summary>
public sealed class IPerfPeerRefusedException : InvalidOperationException {
    internal IPerfPeerRefusedException(string message, bool busy, int? iErrno, int? errno, string? iperfText)
        : base(message) {
        // Busy is passed in, not derived from IErrno, so this type does not tie -44 to Busy.
        Busy = busy;
        // Null when the refusal carried no number, as with Errno.
        IErrno = iErrno;
        Errno = errno;
        // May be null; when present it is kept verbatim, not reworded.
        IperfText = iperfText;
    }

    /// <summary>True for iperf3's busy refusal: the peer is running another test.</summary>
    public bool Busy { get; }

    /// <summary>The headline iperf error value (e.g. -44), when the refusal carried one.</summary>
    public int? IErrno { get; }

    /// <summary>The detail errno, when reported.</summary>
    public int? Errno { get; }

    /// <summary>The remote's control-socket line, verbatim (e.g. "the server is busy running a test").</summary>
    public string? IperfText { get; }
}
