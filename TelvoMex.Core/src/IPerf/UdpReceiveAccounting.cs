namespace TelvoMex.Core.IPerf;

/// <summary>
/// One UDP stream's receive-side bookkeeping, kept the way iperf3's
/// <c>iperf_udp_recv</c> keeps it: the highest sequence number seen, losses
/// counted from sequence gaps, out-of-order arrivals (each one taking back a
/// loss counted earlier), and the RFC 1889 interarrival jitter.
/// </summary>
/// <remarks>
/// <para>
/// Jitter follows RFC 1889 §6.3.1/A.8 as iperf3 computes it: the transit time of
/// a datagram is its arrival time minus the send time in its header; <c>D</c> is the
/// absolute difference between two consecutive transits, and the estimate moves by
/// <c>(|D| - J) / 16</c> per datagram. The clocks of the two ends need not agree,
/// since only transit differences enter the figure. The first datagram only seeds
/// the transit: it has no predecessor to differ from.
/// </para>
/// <para>
/// Sequence numbers on the wire start at 1, so after an ordered stream with no loss
/// <see cref="HighestSequence"/> equals <see cref="ReceivedPackets"/>.
/// </para>
/// </remarks>
internal sealed class UdpReceiveAccounting
{
    /// <summary>The previous datagram's transit time, in seconds; null before the first datagram.</summary>
    private double? _previousTransitSeconds;

    /// <summary>The running jitter estimate, in seconds.</summary>
    private double _jitterSeconds;

    /// <summary>The highest sequence number received so far (iperf3's <c>packet_count</c>).</summary>
    public long HighestSequence { get; private set; }

    /// <summary>
    /// Datagrams counted as lost (iperf3's <c>cnt_error</c>): the gaps skipped by a
    /// forward jump, less one for every datagram that later arrived out of order.
    /// </summary>
    public long LostPackets { get; private set; }

    /// <summary>Datagrams whose sequence number was not above the highest seen so far.</summary>
    public long OutOfOrderPackets { get; private set; }

    /// <summary>Every datagram passed to <see cref="Record"/>.</summary>
    public long ReceivedPackets { get; private set; }

    /// <summary>The interarrival jitter, in milliseconds.</summary>
    public double JitterMs => _jitterSeconds * 1000.0;

    /// <summary>
    /// <see cref="HighestSequence"/> at the end of the omitted (-O) span, so the summary
    /// can count only what followed it; 0 when no boundary was marked.
    /// </summary>
    public long OmittedPackets { get; private set; }

    /// <summary><see cref="LostPackets"/> at the end of the omitted span; 0 when no boundary was marked.</summary>
    public long OmittedErrors { get; private set; }

    /// <summary>
    /// Accounts one received datagram carrying <paramref name="sequence"/>, sent at
    /// <paramref name="sentAt"/> (the header's timestamp) and read at <paramref name="arrivedAt"/>.
    /// </summary>
    public void Record(ulong sequence, DateTimeOffset sentAt, DateTimeOffset arrivedAt)
    {
        ReceivedPackets++;

        // iperf3 keeps the count signed (int64_t packet_count); a 64-bit wire count above
        // long.MaxValue is held at the top rather than wrapping negative.
        long seq = sequence > long.MaxValue ? long.MaxValue : (long)sequence;
        if (seq >= HighestSequence + 1)
        {
            // A forward jump past the next expected number: everything skipped counts as lost
            // until (if ever) it turns up out of order.
            if (seq > HighestSequence + 1)
                LostPackets += seq - 1 - HighestSequence;
            HighestSequence = seq;
        }
        else
        {
            // Backward or repeated: one of the datagrams counted lost has arrived after all.
            OutOfOrderPackets++;
            if (LostPackets > 0)
                LostPackets--;
        }

        double transit = (arrivedAt - sentAt).TotalSeconds;
        if (_previousTransitSeconds is { } previous)
        {
            double d = Math.Abs(transit - previous);
            _jitterSeconds += (d - _jitterSeconds) / 16.0;
        }
        _previousTransitSeconds = transit;
    }

    /// <summary>
    /// Marks the end of the omitted span: the sequence and loss counts reached so far
    /// become the omitted figures the summary subtracts. The jitter estimate carries on.
    /// </summary>
    public void MarkOmitBoundary()
    {
        OmittedPackets = HighestSequence;
        OmittedErrors = LostPackets;
    }
}
