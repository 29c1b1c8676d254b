using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace TelvoMex.Core.IPerf;

/// <summary>
/// Per-interval TCP retransmission deltas for one iPerf TCP run, sampled from the reader's cumulative
/// kernel counter summed over the sender sockets.
///
/// Samples that return null are not zero — if any socket's read comes back absent, the interval's figure
/// is null rather than a fabricated 0.
/// </summary>
internal sealed class TcpRetransmitCollector
{
    private readonly ITcpRetransmitReader _reader;
    private readonly IReadOnlyList<Socket> _senderSockets;
    private long _baseline;
    private bool _hasBaseline;
    /// <summary>
    /// The cumulative delta already handed out since the baseline. Each interval reports only the
    /// growth beyond it.
    /// </summary>
    private long _reportedSinceStart;

    private TcpRetransmitCollector(ITcpRetransmitReader reader, IReadOnlyList<Socket> senderSockets)
    {
        _reader = reader;
        _senderSockets = senderSockets;
    }

    /// <summary>
    /// Discloses the reader's capability sentence once and returns a collector when the reader is supported.
    /// Returns null for non-TCP runs, when there are no sender sockets, or when the platform is unsupported.
    /// </summary>
    internal static TcpRetransmitCollector? CreateAndDisclose(
        ITcpRetransmitReader reader,
        IPerfProtocol protocol,
        IReadOnlyList<Socket> senderSockets,
        Action<string> disclose)
    {
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentNullException.ThrowIfNull(senderSockets);
        ArgumentNullException.ThrowIfNull(disclose);

        // A non-TCP run or a run with no sender sockets discloses nothing.
        if (protocol is not IPerfProtocol.Tcp || senderSockets.Count == 0)
            return null;

        // The sentence is disclosed before the support check, so an unsupported platform still
        // states why no figure appears.
        disclose(reader.CapabilityDescription);
        if (!reader.IsSupported)
            return null;

        return new TcpRetransmitCollector(reader, senderSockets);
    }

    /// <summary>
    /// Takes the baseline sample if the collector has none yet and the reader can answer right now.
    /// </summary>
    internal void Anchor()
    {
        // Later calls keep the first baseline, so repeated calls change nothing once one is set.
        if (_hasBaseline ||
            !TrySampleTotal(out long total))
            return;

        _baseline = total;
        _hasBaseline = true;
    }

    /// <summary>
    /// The count of segments retransmitted since the previous interval, clamped to zero, or null when the
    /// sample could not be read or only established the baseline.
    /// </summary>
    internal int? TakeIntervalDelta()
    {
        if (!TrySampleTotal(out long total))
            return null;

        // Without a baseline, this read becomes the baseline itself rather than a count.
        if (!_hasBaseline)
        {
            _baseline = total;
            _hasBaseline = true;
            return null;
        }

        // Neither value can go negative. For example, with baseline 40, total 55 and 10 already
        // reported, delta is 15 and the interval gets 5.
        long delta = Math.Max(0, total - _baseline);
        long intervalDelta = Math.Max(0, delta - _reportedSinceStart);
        // The cumulative figure is stored, so the next call reports only growth beyond it.
        _reportedSinceStart = delta;
        return Clamp(intervalDelta);
    }

    /// <summary>
    /// The trailing interval after the last full report; null when it carries neither bytes nor a
    /// positive retransmit delta.
    /// </summary>
    internal static IPerfIntervalResult? BuildFinalInterval(
        long uploadBytes,
        long downloadBytes,
        double durationSeconds,
        int? finalRetransmitDelta) =>
        uploadBytes + downloadBytes <= 0 && !(finalRetransmitDelta is > 0) ? null : new IPerfIntervalResult
        {
            StreamId = 0,
            Timestamp = DateTimeOffset.UtcNow,
            DurationSeconds = durationSeconds,
            UploadBytes = uploadBytes,
            DownloadBytes = downloadBytes,
            Retransmits = finalRetransmitDelta
        };

    private bool TrySampleTotal(out long total)
    {
        total = 0;
        // Every socket must answer. One null read drops the whole sample instead of giving a
        // partial sum.
        foreach (Socket s in _senderSockets)
        {
            long? value = _reader.TryReadRetransmittedSegments(s);
            if (value is null)
            {
                // Reset so that no partial sum leaks out through the out parameter.
                total = 0;
                return false;
            }

            total += value.Value;
        }

        return true;
    }

    /// <summary>
    /// Saturates at int.MaxValue instead of wrapping to a negative count.
    /// </summary>
    private static int Clamp(long value) => value > int.MaxValue ? int.MaxValue : (int)value;
}
