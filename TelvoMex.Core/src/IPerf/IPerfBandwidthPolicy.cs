using System.Globalization;

namespace TelvoMex.Core.IPerf;

/// <summary>Policy for the declared transmit rate of an iperf3 test: which rate a client declares, which rate a
/// server enforces, how much volume a pace may transfer, and how operator text for the rate is parsed.</summary>
public static class IPerfBandwidthPolicy
{
    /// <summary>The transmit rate declared for a UDP test when none was supplied: 1 Mbit/s.</summary>
    public const long DefaultUdpBandwidthBitsPerSec = 1_000_000;

    /// <summary>iperf3's unlimited transmit rate: a total rate of zero.</summary>
    public const long Unlimited = 0;

    /// <summary>The rate a server applies to a UDP peer whose bandwidth key is present but carries no positive
    /// value.</summary>
    public const long LegacyClientDefaultRateBps = 100_000_000;

    /// <summary>The drain margin, in seconds, counted past the end of a test's window when sizing the volume a pace
    /// may transfer.</summary>
    public const int DrainSlackSeconds = 1;

    /// <summary>A positive rate is an enforced pace; zero or negative means pacing is off.</summary>
    public static bool IsPaced(long rateBps) => rateBps > 0;

    /// <summary>The rate declared on a run: a positive supplied value is used as is, zero or a negative value means
    /// unlimited, and when none was supplied UDP declares <see cref="DefaultUdpBandwidthBitsPerSec"/> and TCP
    /// unlimited.</summary>
    /// <param name="requested">A supplied transmit rate, or null when none was supplied.</param>
    public static long ResolveClientRate(IPerfProtocol protocol, long? requested)
    {
        // Null matches neither rate pattern and falls through to the protocol. For example, null
        // over TCP gives 0, and -5 gives 0.
        return requested is > 0 ? requested.Value
            : requested is <= 0 ? Unlimited
            : protocol is IPerfProtocol.Udp ? DefaultUdpBandwidthBitsPerSec
            : Unlimited;
    }

    /// <summary>The rate the server enforces: unlimited when the peer sent no bandwidth key, the peer's value when it
    /// is positive, and otherwise <see cref="LegacyClientDefaultRateBps"/> for UDP and unlimited for TCP.</summary>
    public static long ResolveServerRate(IPerfProtocol protocol, bool bandwidthKeyPresent, long? numericValue)
    {
        // A missing key means unlimited even if a value was parsed.
        return !bandwidthKeyPresent ? Unlimited
            : numericValue is > 0 ? numericValue.Value
            : protocol is IPerfProtocol.Udp ? LegacyClientDefaultRateBps

            // A non-positive rate over TCP stays unlimited.
            : Unlimited;
    }

    /// <summary>The most volume a pace may transfer over the declared seconds, the grace and the drain margin,
    /// counted at twice its rate.</summary>
    public static long MaxExpectedPacedBytes(long rateBps, int durationSeconds, int graceSeconds)
        => 2L * rateBps / 8 * (durationSeconds + graceSeconds + DrainSlackSeconds);

    /// <summary>Parses manual -b text: blank means "not supplied", the word Unlimited (either case) means zero, an
    /// optional K/M/G suffix (either case) multiplies by powers of 1000, and bare numbers mean bits per second.
    /// Unparseable text is reported false rather than silently defaulted.</summary>
    public static bool TryParseBandwidthText(string? text, out long? bitsPerSec)
    {
        bitsPerSec = null;
        // Returns true with null: "not supplied" is a successful parse, distinct from false.
        if (string.IsNullOrWhiteSpace(text)) return true;
        var value = text.Trim();
        if (value.Equals("Unlimited", StringComparison.OrdinalIgnoreCase))
        {
            bitsPerSec = 0;
            return true;
        }

        var multiplier = 1L;
        // Safe to index here because blank text returned earlier, so the trimmed value has at
        // least one character.
        var suffix = char.ToUpperInvariant(value[^1]);
        if (suffix is 'K' or 'M' or 'G')
        {
            multiplier = suffix == 'K' ? 1_000L
                : suffix == 'M' ? 1_000_000L
                : 1_000_000_000L;
            // "10 M" is accepted, while a bare "M" is rejected.
            value = value[..^1].TrimEnd();
            if (value.Length == 0) return false;
        }

        // Only digits and a decimal point are allowed: no sign, separators or exponent. For
        // example, "1.5M" gives 1_500_000.
        if (!decimal.TryParse(value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var number)
            || number < 0) return false;
        try
        {
            // The fraction is truncated, so "1.5" gives 1. Too large a product, such as a huge G
            // value, throws OverflowException.
            bitsPerSec = (long)(number * multiplier);
        }
        catch (OverflowException)
        {
            return false;
        }

        return true;
    }
}
