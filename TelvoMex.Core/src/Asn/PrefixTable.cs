using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace TelvoMex.Core.Asn;

/// <summary>
/// An in-memory longest-prefix-match table over the Team Cymru prefix-to-ASN map.
///
/// IPv4 only, deliberately: the hop IPs that drive these lookups are IPv4.
///
/// Lookups are O(distinct prefix lengths), not O(entries): the map has many rows but only a
/// few dozen distinct lengths, so we hold one binary-searchable array per length and probe
/// longest-first.
/// </summary>
public class PrefixTable
{
    private const int MaxPrefixLength = 32;

    /// <summary>The entries, grouped by prefix length. Index = length.</summary>
    private readonly PrefixEntry[][] _byLength = new PrefixEntry[MaxPrefixLength + 1][];

    /// <summary>The lengths that actually occur, longest first, ready for lookup.</summary>
    private readonly int[] _lengthsLongestFirst;

    /// <summary>The number of entries loaded.</summary>
    public int Count { get; }

    /// <summary>
    /// Builds a table from entries whose addresses and lengths are already decoded.
    /// </summary>
    /// <exception cref="ArgumentException">Any entry is not a whole, correctly aligned prefix.</exception>
    public PrefixTable(PrefixEntry[] entries)
    {
        ArgumentNullException.ThrowIfNull(entries);

        // Group by length unsorted first, so one array is allocated per length — not one per row.
        int[] countsByLength = new int[MaxPrefixLength + 1];
        foreach (PrefixEntry entry in entries)
        {
            if (entry.PrefixLength < 0 || entry.PrefixLength > MaxPrefixLength)
            {
                throw new ArgumentException(
                    $"Prefix length {entry.PrefixLength} is outside 0..{MaxPrefixLength} (entry {Describe(entry)}).",
                    nameof(entries));
            }

            uint mask = ~MaskFor(entry.PrefixLength);
            if ((entry.StartIp & mask) != 0 || entry.EndIp != (entry.StartIp | mask))
            {
                throw new ArgumentException(
                    $"Entry {Describe(entry)} is not a whole /{entry.PrefixLength} block.",
                    nameof(entries));
            }

            countsByLength[entry.PrefixLength]++;
        }

        // Only lengths that occur get an array. The rest stay null, and the sort loop below relies
        // on that to skip them.
        for (int length = 0; length <= MaxPrefixLength; length++)
        {
            if (countsByLength[length] > 0)
            {
                _byLength[length] = new PrefixEntry[countsByLength[length]];
            }
        }

        int[] filled = new int[MaxPrefixLength + 1];
        foreach (PrefixEntry entry in entries)
        {
            // The second pass places each entry at the next free slot of its length. It fits
            // because the counts came from the same entries.
            _byLength[entry.PrefixLength][filled[entry.PrefixLength]++] = entry;
        }

        var lengths = new List<int>();
        // Walking from 32 down makes _lengthsLongestFirst descending, so the first hit in Lookup
        // is the most specific prefix.
        for (int length = MaxPrefixLength; length >= 0; length--)
        {
            PrefixEntry[] bucket = _byLength[length];
            if (bucket is null)
            {
                continue;
            }

            // The binary search in LastStartingAtOrBelow needs each bucket ordered by start.
            Array.Sort(bucket, (a, b) => a.StartIp.CompareTo(b.StartIp));
            lengths.Add(length);
        }

        _lengthsLongestFirst = lengths.ToArray();
        Count = entries.Length;
    }

    /// <summary>
    /// Finds the most specific prefix containing <paramref name="ip"/>.
    ///
    /// Returns <c>null</c> for a non-IPv4 address, or one no loaded prefix covers.
    /// </summary>
    public PrefixMatch? Lookup(IPAddress ip)
    {
        byte[] octets = ip.GetAddressBytes();
        if (octets.Length != 4)
        {
            return null;
        }

        uint value = ((uint)octets[0] << 24) | ((uint)octets[1] << 16) | ((uint)octets[2] << 8) | octets[3];

        foreach (int length in _lengthsLongestFirst)
        {
            PrefixEntry[] bucket = _byLength[length];

            // Since no two entries of one length overlap, the last whose start is at or below the
            // address is the only one of this length that can still reach it.
            int index = LastStartingAtOrBelow(bucket, value);
            // The index is -1 when every entry starts above the address. The EndIp test is still
            // needed because the closest block below may end before the address.
            if (index >= 0 && bucket[index].EndIp >= value)
            {
                return new PrefixMatch(bucket[index].Asn, length);
            }
        }

        return null;
    }

    /// <summary>
    /// The index of the last entry whose start is at or below <paramref name="ipValue"/>, or
    /// <c>-1</c> if every entry in the bucket starts above it.
    /// </summary>
    private static int LastStartingAtOrBelow(PrefixEntry[] sortedByStart, uint ipValue)
    {
        int low = 0;
        int high = sortedByStart.Length - 1;
        int answer = -1;

        while (low <= high)
        {
            // This form keeps low + high from overflowing int.
            int mid = low + ((high - low) / 2);
            if (sortedByStart[mid].StartIp <= ipValue)
            {
                answer = mid;
                low = mid + 1;
            }
            else
            {
                high = mid - 1;
            }
        }

        return answer;
    }

    /// <summary>
    /// Length 0 is special-cased because C# masks a uint shift count to its low five bits. A shift
    /// by 32 would then shift by 0 and give all ones, not 0.
    /// </summary>
    private static uint MaskFor(int prefixLength) =>
        prefixLength == 0 ? 0 : uint.MaxValue << (MaxPrefixLength - prefixLength);

    private static string Describe(in PrefixEntry entry) =>
        $"{FormatAddress(entry.StartIp)}-{FormatAddress(entry.EndIp)}/{entry.PrefixLength} AS{entry.Asn}";

    private static string FormatAddress(uint value) =>
        $"{value >> 24}.{(value >> 16) & 0xFF}.{(value >> 8) & 0xFF}.{value & 0xFF}";

    /// <summary>
    /// Parses the Cymru TSV — lines of <c>start_ip &lt;TAB&gt; prefix_length &lt;TAB&gt; AS[_n...]</c> —
    /// from <paramref name="reader"/>. Lines beginning with <c>#</c> and blank lines are skipped, so
    /// a provenance header is ignored here.
    ///
    /// Deliberately forgiving: one bad row must not sink the others, and a skipped row must not
    /// poison its neighbours.
    /// </summary>
    public static PrefixTable ParseFromTsv(TextReader reader)
    {
        var entries = new List<PrefixEntry>();

        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            // Malformed rows below are skipped silently rather than thrown on, so one bad line
            // never stops the load.
            if (string.IsNullOrWhiteSpace(line) || line[0] == '#')
            {
                continue;
            }

            // The Team Cymru bulk file joins two origins in a multi-origin prefix with '_'. The
            // first is what this app means by the ASN.
            string[] fields = line.Split('\t');
            if (fields.Length < 3
                || !IPAddress.TryParse(fields[0], out IPAddress? start)
                || !int.TryParse(fields[1], out int prefixLength)
                || prefixLength is < 0 or > MaxPrefixLength)
            {
                continue;
            }

            // A field like "100_200" yields 100, and a field without '_' is used whole.
            string asnField = fields[2].Split('_')[0];
            if (!int.TryParse(asnField, out int asn))
            {
                continue;
            }

            // IPv4 only: hop IPs are IPv4.
            byte[] octets = start!.GetAddressBytes();
            if (octets.Length != 4)
            {
                continue;
            }

            uint startValue = ((uint)octets[0] << 24) | ((uint)octets[1] << 16) | ((uint)octets[2] << 8) | octets[3];
            uint mask = MaskFor(prefixLength);
            uint aligned = startValue & mask;
            uint end = aligned | ~mask;

            entries.Add(new PrefixEntry(aligned, end, prefixLength, asn));
        }

        return new PrefixTable(entries.ToArray());
    }
}

/// <summary>An inclusive IPv4 address range (as <c>uint</c>s) tagged with its prefix length and ASN.</summary>
public readonly record struct PrefixEntry(uint StartIp, uint EndIp, int PrefixLength, int Asn);

/// <summary>The most specific prefix matching a lookup.</summary>
public sealed record PrefixMatch(int Asn, int PrefixLength);
