using System.Net;

namespace TelvoMex.Core.Probing;

/// <summary>
/// Tallies the datagrams a probe read and refused for this probe.
///
/// A probe that receives for the length of its timeout may hear datagrams that answer other probes or cannot be attributed at all.
/// Instead of a log line per datagram, they are counted and grouped, and the probe logs the tally once.
/// Groups are bounded per verdict, so a flood of distinct datagrams cannot grow the message without bound.
/// </summary>
internal struct DiscardTally
{
    /// <summary>
    /// Distinct (verdict, sender, what) groups a probe records per verdict; further distinct groups are counted as ungrouped rather than grown.
    /// </summary>
    internal const int MaxGroupsPerVerdict = 8;

    private List<Group>? _groups;

    /// <summary>
    /// Datagrams that answer another probe.
    /// </summary>
    public int AnotherProbe { get; private set; }

    /// <summary>
    /// Datagrams that cannot be traced back to any probe.
    /// </summary>
    public int Unverifiable { get; private set; }

    /// <summary>
    /// Datagrams of a group arriving after the verdict had MaxGroupsPerVerdict distinct groups recorded.
    /// </summary>
    public int Ungrouped { get; private set; }

    /// <summary>
    /// Gets every datagram this probe discarded.
    /// </summary>
    public readonly int Total => AnotherProbe + Unverifiable;

    /// <summary>
    /// Records a datagram's verdict against its sender.
    /// </summary>
    public void Count(IcmpReplyVerdict verdict, IPAddress responder, ReadOnlySpan<byte> datagram, int receivedBytes, bool icmpV6 = false)
    {
        // Only the two discard verdicts are counted; a Match reaching here is a caller error and
        // throws.
        switch (verdict)
        {
            case IcmpReplyVerdict.BelongsToAnotherProbe:
                AnotherProbe++;
                break;
            case IcmpReplyVerdict.Unverifiable:
                Unverifiable++;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(verdict), verdict, "a reply that answers this probe is not a discard");
        }

        // The matcher may hand over a null responder; it is grouped under a fixed label rather
        // than thrown on.
        var from = responder?.ToString() ?? "an unknown sender";
        var what = Describe(datagram, receivedBytes, icmpV6);

        // Created lazily so a probe that discards nothing allocates no list; the struct must be
        // passed by reference or counts are lost on a copy.
        _groups ??= new List<Group>();
        foreach (var group in _groups)
        {
            if (group.Verdict == verdict && group.From == from && group.What == what)
            {
                group.Count++;
                return;
            }
        }

        // The cap is per verdict, so a flood of unattributed datagrams cannot crowd out groups for
        // another probe's replies; the totals above still count every datagram.
        if (_groups.Count(g => g.Verdict == verdict) >= MaxGroupsPerVerdict)
        {
            Ungrouped++;
            return;
        }

        _groups.Add(new Group(verdict, from, what) { Count = 1 });
    }

    /// <summary>
    /// The tally as one log-message clause, naming each group — datagrams answering another probe first, then the most common first.
    /// </summary>
    public readonly string Breakdown()
    {
        // Empty string when nothing was grouped; the caller only logs when Total is above zero
        // anyway.
        if (_groups is not { Count: > 0 })
        {
            return "";
        }

        var parts = _groups
            .OrderBy(g => g.Verdict == IcmpReplyVerdict.BelongsToAnotherProbe ? 0 : 1)
            .ThenByDescending(g => g.Count)
            .Select(g => $"{g.Count}× {g.What} from {g.From} "
                         + (g.Verdict == IcmpReplyVerdict.BelongsToAnotherProbe ? "(another probe)" : "(unattributed)"))
            .ToList();

        if (Ungrouped > 0)
        {
            parts.Add($"{Ungrouped} more in groups beyond the first {MaxGroupsPerVerdict} per verdict");
        }

        return string.Join("; ", parts);
    }

    /// <summary>
    /// Names what a datagram is without parsing it as an answer — parsing is the reply matcher's job, and it already decided this datagram was not.
    /// On an IPv4 socket the IP header precedes the ICMP type and code; on IPv6 <paramref name="datagram"/> starts at the ICMPv6 header.
    /// </summary>
    private static string Describe(ReadOnlySpan<byte> datagram, int receivedBytes, bool icmpV6)
    {
        var length = Math.Min(receivedBytes, datagram.Length);
        // The IPv4 header length is read from the datagram itself, so IP options shift the ICMP
        // offset.
        var icmpOffset = icmpV6 ? 0 : IcmpPacketHelper.GetIpHeaderLength(datagram, length);
        // A datagram too short to hold type and code is described by its length alone instead of
        // being indexed out of range.
        if (icmpOffset + 2 > length)
        {
            return $"{(icmpV6 ? "ICMPv6" : "ICMP")} datagram of {length} bytes";
        }

        return $"{(icmpV6 ? "ICMPv6" : "ICMP")} {datagram[icmpOffset]}/{datagram[icmpOffset + 1]}";
    }

    private sealed class Group
    {
        public Group(IcmpReplyVerdict verdict, string from, string what)
        {
            Verdict = verdict;
            From = from;
            What = what;
        }

        public IcmpReplyVerdict Verdict { get; }

        public string From { get; }

        public string What { get; }

        public int Count { get; set; }
    }
}
