using System.Globalization;
using System.Text;
using System.Text.Json;

namespace TelvoMex.Core.IPerf;

/// <summary>
/// Shapes per-stream UDP totals into the slice of iperf3's <c>-J</c> result the
/// throughput views consume: the per-stream <c>streams</c> array plus the CPU
/// utilization scalars (always zero).
/// </summary>
internal static class IPerfResultsEnvelope
{
    /// <summary>One stream's UDP totals for one direction.</summary>
    internal readonly record struct UdpStreamContribution(
        long Bytes,
        long Packets,
        long Errors,
        double JitterSeconds,
        long OmittedPackets = 0,
        long OmittedErrors = 0)
    {
        /// <summary>
        /// Bytes exclude the omitted warm-up span; packets come from the highest sequence seen, so
        /// the gap to what arrived is counted as loss.
        /// </summary>
        internal static UdpStreamContribution FromRecv(UdpIperfStream.UdpRecvStats recv) => new(
            Bytes: recv.TotalBytes - recv.OmittedBytes,
            Packets: recv.HighestSequence,
            Errors: recv.LostPackets,
            JitterSeconds: recv.JitterMs / 1000.0,
            OmittedPackets: recv.OmittedPackets,
            OmittedErrors: recv.OmittedErrors);

        /// <summary>
        /// A sender cannot observe loss or jitter, so those stay zero; omitted errors keep their
        /// default of zero.
        /// </summary>
        internal static UdpStreamContribution FromSend(UdpIperfStream.UdpSendStats send) => new(
            Bytes: send.TotalBytes - send.OmittedBytes,
            Packets: send.TotalPackets,
            Errors: 0,
            JitterSeconds: 0,
            OmittedPackets: send.OmittedPackets);
    }

    /// <summary>One per-stream entry parsed from a peer's results envelope
    /// (see <see cref="TryParsePeerStreams"/>).</summary>
    internal readonly record struct PeerStreamEntry(
        int Id,
        long Bytes,
        long Packets,
        long Errors,
        double JitterSeconds,
        long OmittedPackets = 0,
        long OmittedErrors = 0);

    /// <summary>Evenly-split per-stream byte contributions: the group total is divided
    /// evenly, with any remainder going to the first stream. Packets/errors/jitter are zero.</summary>
    private static List<UdpStreamContribution> EvenSplit(int streamsPerDirection, long groupTotalBytes)
    {
        // Example: 10 bytes over 3 streams gives 4, 3, 3, so the per-stream sum always equals the
        // group total.
        long each = groupTotalBytes / streamsPerDirection;
        long remainder = groupTotalBytes % streamsPerDirection;
        var contributions = new List<UdpStreamContribution>(streamsPerDirection);
        // Only bytes are known from a single direction total, so packets, errors and jitter are
        // written as zero.
        for (int i = 0; i < streamsPerDirection; i++) contributions.Add(new UdpStreamContribution(each + (i == 0 ? remainder : 0), 0, 0, 0));
        return contributions;
    }

    /// <summary>iperf3's stream id for <paramref name="creationIndex"/>: index 0 gets id 1,
    /// every later index gets <c>i + 2</c>.</summary>
    private static int StreamId(int creationIndex) => creationIndex == 0 ? 1 : creationIndex + 2;

    /// <summary>Builds the envelope from already-resolved per-stream contributions: the
    /// upload group first, then the download group, numbered by creation index.</summary>
    internal static string Build(
        IReadOnlyList<UdpStreamContribution> uploadGroup,
        IReadOnlyList<UdpStreamContribution> downloadGroup,
        double elapsedSeconds)
    {
        var streams = new StringBuilder();
        streams.Append('[');
        bool first = true;
        // Upload ids come from creation indexes 0..n-1 and download ids continue from n, so ids
        // never collide within one envelope.
        for (int i = 0; i < uploadGroup.Count; i++) AppendEntry(streams, ref first, StreamId(i), uploadGroup[i], elapsedSeconds);
        for (int i = 0; i < downloadGroup.Count; i++) AppendEntry(streams, ref first, StreamId(uploadGroup.Count + i), downloadGroup[i], elapsedSeconds);
        streams.Append(']');

        // The CPU fields and sender_has_retransmits are fixed at zero because no such measurement
        // is taken here.
        return "{\"cpu_util_total\":0,\"cpu_util_user\":0,\"cpu_util_system\":0,\"sender_has_retransmits\":0,\"streams\":" + streams + "}";
    }

    /// <summary>Builds the envelope from one total per direction, splitting each group
    /// total evenly across <paramref name="streamsPerDirection"/>; a direction the test
    /// does not carry gets no streams.</summary>
    internal static string Build(
        int streamsPerDirection,
        long clientToServerBytes,
        long serverToClientBytes,
        IPerfDirection direction,
        double elapsedSeconds)
    {
        // A count below one is raised to one so the even split never divides by zero.
        if (streamsPerDirection < 1) streamsPerDirection = 1;
        var upload = direction is IPerfDirection.Upload or IPerfDirection.Bidirectional
            ? EvenSplit(streamsPerDirection, clientToServerBytes)
            : [];
        var download = direction is IPerfDirection.Download or IPerfDirection.Bidirectional
            ? EvenSplit(streamsPerDirection, serverToClientBytes)
            : [];

        return Build(upload, download, elapsedSeconds);
    }

    /// <summary>
    /// The first flag is passed by reference so that the two group loops share one comma state and
    /// no leading comma is written.
    /// </summary>
    private static void AppendEntry(StringBuilder streamsJson, ref bool first, int id, UdpStreamContribution c, double elapsedSeconds)
    {
        if (!first) streamsJson.Append(',');
        first = false;
        streamsJson
            .Append("{\"id\":").Append(id).Append(',')
            .Append("\"bytes\":").Append(c.Bytes).Append(',')
            .Append("\"retransmits\":-1,")
            .Append("\"jitter\":").Append(JitterSecondsJson(c.JitterSeconds)).Append(',')
            .Append("\"errors\":").Append(c.Errors).Append(',')
            .Append("\"omitted_errors\":").Append(c.OmittedErrors).Append(',')
            .Append("\"packets\":").Append(c.Packets).Append(',')
            .Append("\"omitted_packets\":").Append(c.OmittedPackets).Append(',')
            .Append("\"start_time\":0,")
            .Append("\"end_time\":").Append(elapsedSeconds.ToString("F6", CultureInfo.InvariantCulture))
            .Append('}');
    }

    /// <summary>Parses a peer's per-stream envelope into one entry per stream; null if
    /// the payload can't be parsed, carries no per-stream array, or an entry lacks a
    /// numeric id.</summary>
    internal static IReadOnlyList<PeerStreamEntry>? TryParsePeerStreams(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // A missing or non-array streams field rejects the whole payload, not just part of it.
            if (!doc.RootElement.TryGetProperty("streams", out var streams) || streams.ValueKind != JsonValueKind.Array) return null;
            var entries = new List<PeerStreamEntry>();
            foreach (var element in streams.EnumerateArray())
            {
                // One bad entry rejects the entire list, because an entry without an id cannot be
                // matched to a direction.
                if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty("id", out var idEl) || idEl.ValueKind != JsonValueKind.Number) return null;
                entries.Add(new PeerStreamEntry(
                    Id: idEl.GetInt32(),
                    Bytes: ReadInt64(element, "bytes"),
                    Packets: ReadInt64(element, "packets"),
                    Errors: ReadInt64(element, "errors"),
                    JitterSeconds: ReadDouble(element, "jitter"),
                    OmittedPackets: ReadInt64(element, "omitted_packets"),
                    OmittedErrors: ReadInt64(element, "omitted_errors")));
            }
            return entries;
        }
        catch (JsonException)
        {
            return null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>Resolves one direction group's totals, matched by stream id: packets and
    /// errors are summed net of their omitted counts, jitter is averaged over the matched
    /// streams. Returns null when none of this direction's stream ids appear.</summary>
    internal static IPerfUdpDirectionStats? TryAdoptGroup(IReadOnlyList<PeerStreamEntry> entries, int firstCreationIndex, int streamsPerDirection)
    {
        long totalPackets = 0, lostPackets = 0;
        double jitterSeconds = 0;
        int matched = 0;
        for (int i = 0; i < streamsPerDirection; i++)
        {
            int id = StreamId(firstCreationIndex + i);
            // If several entries share an id, only the first one counts, because of the break
            // below.
            foreach (var entry in entries)
            {
                if (entry.Id != id) continue;
                // Omitted counts are subtracted so the totals cover only the measured period, not
                // the warm-up.
                totalPackets += entry.Packets - entry.OmittedPackets;
                lostPackets += entry.Errors - entry.OmittedErrors;
                jitterSeconds += entry.JitterSeconds;
                matched++;
                break;
            }
        }
        // Returning null when nothing matched keeps an absent direction apart from one that has
        // genuine zero counts.
        if (matched == 0) return null;
        // Jitter is a plain mean over the matched streams and is not weighted by packets. Example:
        // 0.001 s and 0.003 s give 2 ms.
        double jitterMs = jitterSeconds / matched * 1000.0;
        return new IPerfUdpDirectionStats { JitterMs = jitterMs, LostPackets = lostPackets, TotalPackets = totalPackets };
    }

    /// <summary>First creation index of the download group: it follows the upload group
    /// in bidirectional runs and starts at 0 otherwise.</summary>
    internal static int DownloadGroupFirstCreationIndex(IPerfDirection direction, int streamsPerDirection)
        => direction == IPerfDirection.Bidirectional ? streamsPerDirection : 0;

    private static long ReadInt64(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out long i) ? i : 0;

    private static double ReadDouble(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number ? value.GetDouble() : 0;

    /// <summary>Zero is written as "0"; any other value keeps up to nine decimal places.</summary>
    private static string JitterSecondsJson(double jitterSeconds) =>
        jitterSeconds == 0 ? "0" : jitterSeconds.ToString("0.#########", CultureInfo.InvariantCulture);
}
