using System.Net;
using TelvoMex.Core.Probing;

namespace TelvoMex.Core.Dashboard;

/// <summary>
/// IPv4 subnet rules: prefix limits, address counts, host enumeration and worst-case scan timing.
/// </summary>
public static class SubnetScanPolicy
{
    public const int MinPrefixLength = 22;              // /22 = 1022 hosts — widest scanned subnet; wider ranges add CPU/time burden
    public const int MaxPrefixLength = 32;
    public const int TypoGuardPrefixLength = 16;
    public const int DirectAddPrefixLength = 24;        // /24 and narrower skip the live-host scan in the add flow
    /// <summary>
    /// With ProbeTimeoutMs this sets the estimate: a /22 gives 1022 × 2000 ms / 50 ≈ 40.9 s.
    /// </summary>
    public const int MaxConcurrentProbes = 50;
    public const int ProbeTimeoutMs = 2000;

    /// <summary>
    /// Default for the scan-time directed-broadcast filter. A directed-broadcast-shaped address
    /// looks structurally like a host, so a sweep of a subnet wider than a /24 would otherwise
    /// probe it. The filter is a switch so it can be turned off.
    /// </summary>
    public const bool DefaultSkipDirectedBroadcasts = true;

    public const string SkipDirectedBroadcastsSettingPath =
        "Settings > Probe > \"Skip directed-broadcast addresses\"";

    /// <summary>Widest subnet this tool scans — the count shown when a user asks for a network too broad to sweep.</summary>
    public static int MaxHostsScanned => UsableHostCount(MinPrefixLength);
    
    /// <summary>
    /// Total address-block size for a prefix: /24 → 256, /22 → 1024, /32 → 1.
    /// This is what a network *spans* (incl. network/broadcast); a CIDR named as "X addresses"
    /// should use this figure, not <see cref="UsableHostCount"/> (which excludes those two).
    /// </summary>
    public static int BlockAddressCount(int prefixLength)
    {
        // An out-of-range prefix gives 0 instead of throwing. The shift is in long so that /0
        // (2^32) can be clamped to int.MaxValue.
        if (prefixLength is < 0 or > MaxPrefixLength) return 0;
        var span = 1L << (MaxPrefixLength - prefixLength);
        return (int)Math.Min(int.MaxValue, span);
    }

    /// <summary>
    /// Upper bound on the distinct usable hosts a CIDR covers (excludes the network and broadcast
    /// addresses). Used to label the probe count and enforce <see cref="MaxHostsScanned"/>.
    /// </summary>
    public static int UsableHostCount(int prefixLength)
    {
        if (prefixLength is < 0 or > MaxPrefixLength) return 0;
        var hostBits = MaxPrefixLength - prefixLength;
        var block = 1L << hostBits;
        // /30 gives 2, while /31 and /32 give 0 through the Max. /0 is clamped to int.MaxValue.
        return (int)Math.Min(int.MaxValue, Math.Max(0, block - 2));
    }

    /// <summary>True for prefixes broad enough that a subnet-add needs a live-host scan.</summary>
    public static bool RequiresLiveHostScan(int prefixLength) => prefixLength < DirectAddPrefixLength;

    /// <summary>
    /// Worst-case wall-clock estimate for a ping sweep shown <i>before</i> the scan starts:
    /// each host's 2s timeout spread over <see cref="MaxConcurrentProbes"/> parallel probes.
    /// Replies shorten it, which is why the description says "up to".
    /// </summary>
    public static TimeSpan EstimateWorstCaseDuration(int hostCount)
    {
        // A negative count is treated as zero hosts.
        var hosts = Math.Max(0, hostCount);
        return TimeSpan.FromMilliseconds(hosts * (double)ProbeTimeoutMs / MaxConcurrentProbes);
    }

    /// <summary>Human timing line for a dialog, e.g. "up to 41 seconds" or "up to 2 minutes".</summary>
    public static string DescribeWorstCaseDuration(int hostCount)
    {
        // 1022 hosts → 40.88 s → "up to 41 seconds". Under 90 s stays in seconds; 100 s → "up to 1
        // min 40 s", 120 s → "up to 2 minutes". Anything under 0.5 s rounds to "under a second".
        var seconds = (int)Math.Round(EstimateWorstCaseDuration(hostCount).TotalSeconds);
        if (seconds < 1) return "under a second";
        if (seconds < 90) return $"up to {seconds} second{(seconds == 1 ? "" : "s")}";
        var minutes = seconds / 60;
        var remainder = seconds % 60;
        if (remainder != 0) return $"up to {minutes} min {remainder} s";
        return $"up to {minutes} minute{(minutes == 1 ? "" : "s")}";
    }

    public static string TooWideMessage => $"/{MinPrefixLength} is the widest subnet supported ({MaxHostsScanned} addresses).";

    public static bool TryParse(string cidr, out IPAddress network, out int prefixLength, out string? error)
    {
        // The outs are set first, so every false return leaves None, 0 and an error.
        network = IPAddress.None;
        prefixLength = 0;
        error = null;

        // Exactly one slash and an IPv4 address are required. A bare address or an IPv6 CIDR is
        // refused as invalid notation.
        var parts = (cidr ?? string.Empty).Split('/');
        if (parts.Length != 2 || !IPAddress.TryParse(parts[0], out var rawNetwork) ||
            rawNetwork.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork ||
            !int.TryParse(parts[1], out var parsedPrefix))
        {
            error = $"Invalid CIDR notation: '{cidr}'";
            return false;
        }

        // This runs before the width check, so /40 gets the range message while /16 gets
        // TooWideMessage.
        if (parsedPrefix < 0 || parsedPrefix > MaxPrefixLength)
        {
            error = $"Invalid prefix length: /{parsedPrefix} (Monitoring Services accepts /{MinPrefixLength} – /{MaxPrefixLength})";
            return false;
        }

        if (parsedPrefix < MinPrefixLength)
        {
            error = TooWideMessage;
            return false;
        }

        network = MaskToNetwork(rawNetwork, parsedPrefix);
        prefixLength = parsedPrefix;
        return true;
    }

    public static (IPAddress Network, int PrefixLength) ParseOrThrow(string cidr)
    {
        if (!TryParse(cidr, out var network, out var prefixLength, out var error))
            throw new ArgumentException(error, nameof(cidr));
        return (network, prefixLength);
    }

    public static IPAddress MaskToNetwork(IPAddress address, int prefixLength)
    {
        var ip = ToUInt32(address);
        // /0 is special-cased because C# masks a 32-bit shift count to 0, which would leave an
        // all-ones mask.
        var mask = prefixLength == 0 ? 0u : uint.MaxValue << (MaxPrefixLength - prefixLength);
        var masked = ip & mask;
        return FromUInt32(masked);
    }

    public static string Format(IPAddress network, int prefixLength) => $"{network}/{prefixLength}";

    /// <summary>
    /// Count of directed-subnet-broadcast-shaped usable addresses a CIDR spans — the hosts a
    /// scan that skips directed broadcasts leaves out. Zero for prefixes of
    /// <see cref="DirectAddPrefixLength"/> and narrower.
    /// </summary>
    public static int DirectedBroadcastCount(int prefixLength)
    {
        // /24 and narrower give 0. E.g. a /22 gives 2^2 - 1 = 3. ProbeTargetCount relies on this
        // figure agreeing with the predicate that EnumerateHosts applies.
        if (prefixLength < 0 || prefixLength >= DirectAddPrefixLength) return 0;
        return (1 << (DirectAddPrefixLength - prefixLength)) - 1;
    }

    /// <summary>
    /// The individual directed-subnet-broadcast-shaped addresses a CIDR spans — the exact
    /// addresses the scan-time filter would withhold, so a preflight can count and name them.
    /// </summary>
    public static IEnumerable<IPAddress> DirectedBroadcastAddresses(IPAddress network, int prefixLength)
    {
        // Skipping is turned off and the predicate reapplied, so this yields exactly what a
        // skipping scan withholds.
        return EnumerateHosts(network, prefixLength, skipDirectedBroadcasts: false)
            .Where(ProbeTargetPolicy.IsDirectedBroadcastShaped);
    }

    /// <summary>Number of addresses the scan will really probe — <see cref="UsableHostCount"/> minus the filtered directed broadcasts when skipping is on.</summary>
    public static int ProbeTargetCount(int prefixLength, bool skipDirectedBroadcasts) =>
        UsableHostCount(prefixLength) -
        (skipDirectedBroadcasts ? DirectedBroadcastCount(prefixLength) : 0);

    public static IEnumerable<IPAddress> EnumerateHosts(
        IPAddress network, int prefixLength, bool skipDirectedBroadcasts)
    {
        // The network must be masked, as TryParse returns it. Offsets 1..count leave out offset 0
        // and the last address, and /31 and /32 yield nothing.
        var baseIp = ToUInt32(network);
        var count = UsableHostCount(prefixLength);
        for (var hostNum = 1; hostNum <= count; hostNum++)
        {
            // With a masked base the offset stays inside the block, so the uint sum never wraps.
            var candidate = FromUInt32(baseIp + (uint)hostNum);
            if (skipDirectedBroadcasts && ProbeTargetPolicy.IsDirectedBroadcastShaped(candidate))
            {
                continue;
            }

            yield return candidate;
        }
    }

    /// <summary>
    /// GetAddressBytes yields four bytes only for IPv4. The first octet becomes the high byte.
    /// </summary>
    private static uint ToUInt32(IPAddress address)
    {
        var b = address.GetAddressBytes();
        return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
    }

    private static IPAddress FromUInt32(uint value) => new(
        new[]
        {
            (byte)(value >> 24),
            (byte)(value >> 16),
            (byte)(value >> 8),
            (byte)(value & 0xff)
        });

}
