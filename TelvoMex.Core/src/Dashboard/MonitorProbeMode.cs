using System.Globalization;

namespace TelvoMex.Core.Dashboard;

/// <summary>
/// One of the monitor-mode probes TelvoMex can honour, with the spelling operators and the
/// settings prompt both compare against — proved exactly once, here.
/// </summary>
public sealed class MonitorProbeMode : IEquatable<MonitorProbeMode>
{
    /// <summary>The lowest port a TCP probe may be.</summary>
    public const int MinTcpPort = 1;

    /// <summary>The highest port a TCP probe may be.</summary>
    public const int MaxTcpPort = 65535;

    /// <summary>
    /// Instances come only from Tcp and the static members, so Canonical always matches Kind and
    /// TcpPort.
    /// </summary>
    private MonitorProbeMode(MonitorProbeKind kind, int? tcpPort, string canonical)
    {
        Kind = kind;
        TcpPort = tcpPort;
        Canonical = canonical;
    }

    /// <summary>The kind of probe.</summary>
    public MonitorProbeKind Kind { get; }

    /// <summary>The port a <see cref="MonitorProbeKind.Tcp"/> probe is aimed at; <c>null</c> for the other kinds.</summary>
    public int? TcpPort { get; }

    /// <summary>The spelling operators type and the settings prompt shows — ICMP, ARP, UDP:53, UDP:123 or TCP:&lt;port&gt;.</summary>
    public string Canonical { get; }

    /// <summary>
    /// String interpolation therefore shows the spelling an operator would type.
    /// </summary>
    public override string ToString() => Canonical;

    /// <summary>A TCP probe aimed at <paramref name="port"/>.</summary>
    /// <exception cref="ArgumentOutOfRangeException">When the port is unrepresentable.</exception>
    public static MonitorProbeMode Tcp(int port)
    {
        if (port is < MinTcpPort or > MaxTcpPort)
        {
            throw new ArgumentOutOfRangeException(
                nameof(port), port, $"A TCP probe port must be between {MinTcpPort} and {MaxTcpPort}.");
        }

        return new MonitorProbeMode(
            MonitorProbeKind.Tcp,
            port,
            "TCP:" + port.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Understand the probe mode an operator typed, keeping the refusal rather than discarding it.
    /// </summary>
    /// <remarks>
    /// Accepted: <c>ICMP</c>, <c>ARP</c>, <c>UDP:53</c>, <c>UDP:123</c> and <c>TCP:n</c> for any
    /// port between 1 and 65535. Anything else is refused with the reason, never rounded to a
    /// nearby port.
    /// </remarks>
    public static MonitorProbeModeParse Parse(string? text)
    {
        // Null and whitespace-only text both count as empty.
        var trimmed = text?.Trim() ?? string.Empty;

        if (trimmed.Length == 0)
        {
            return MonitorProbeModeParse.Refused("A probe mode is required. " + SupportedSentence);
        }

        // "icmp" and "udp:53" match here because case is ignored. The stock TCP ports go through
        // the TCP branch and compare equal to the Offered entries by Kind and port.
        foreach (var mode in new[] { Icmp, Arp, Dns, Ntp })
        {
            if (string.Equals(trimmed, mode.Canonical, StringComparison.OrdinalIgnoreCase))
            {
                return MonitorProbeModeParse.Honoured(mode);
            }
        }

        if (trimmed.StartsWith("TCP:", StringComparison.OrdinalIgnoreCase))
        {
            // The numeral is trimmed again, so "TCP: 443" is accepted.
            var numeral = trimmed[4..].Trim();
            // An empty numeral, a sign, or a value too large for int lands here, e.g. "TCP:",
            // "TCP:+80", "TCP:99999999999".
            if (!int.TryParse(numeral, NumberStyles.None, CultureInfo.InvariantCulture, out var port))
            {
                return MonitorProbeModeParse.Refused(
                    $"'{trimmed}' is not a probe mode TelvoMex can honour — '{numeral}' is not a port number. "
                    + $"Use TCP:<port> with a port between {MinTcpPort} and {MaxTcpPort}.");
            }

            // Parsed but out of range, e.g. TCP:0 or TCP:70000.
            if (port is < MinTcpPort or > MaxTcpPort)
            {
                return MonitorProbeModeParse.Refused(
                    $"'{trimmed}' is not a probe mode TelvoMex can honour — a TCP port must be between {MinTcpPort} and {MaxTcpPort}.");
            }

            return MonitorProbeModeParse.Honoured(Tcp(port));
        }

        // UDP:53 and UDP:123 have already matched above. Any other UDP port gets this UDP-specific
        // reason.
        if (trimmed.StartsWith("UDP:", StringComparison.OrdinalIgnoreCase))
        {
            return MonitorProbeModeParse.Refused(
                $"'{trimmed}' is not a probe mode TelvoMex can honour — Monitor Mode has no probe for an "
                + $"arbitrary UDP port. {Dns.Canonical} (DNS) and {Ntp.Canonical} (NTP) are the UDP probes it has.");
        }

        return MonitorProbeModeParse.Refused(
            $"'{trimmed}' is not a probe mode TelvoMex can honour. " + SupportedSentence);
    }

    /// <summary>
    /// Understand a stored monitor entry, falling back to ICMP when it names no probe mode.
    /// </summary>
    public static MonitorProbeModeParse FromStoredEntry(string? mode, string? tcpPorts, string? labelMode)
    {
        var spelling = StoredSpelling(mode, tcpPorts, labelMode);
        if (spelling is null)
        {
            // An entry that names nothing is honoured as ICMP, not refused.
            return MonitorProbeModeParse.Honoured(Icmp);
        }

        // The stored spelling goes through the same Parse, so an unknown stored mode comes back
        // refused with its reason.
        return Parse(spelling);
    }

    /// <summary>
    /// The probe-mode spelling a stored entry stands for: its own mode unless that is empty,
    /// <c>ping</c> or <c>trace</c>; then its first stored TCP port; then its label mode;
    /// otherwise <c>null</c>.
    /// </summary>
    public static string? StoredSpelling(string? mode, string? tcpPorts, string? labelMode)
    {
        var trimmed = mode?.Trim() ?? string.Empty;
        // Empty, "ping" and "trace" name no probe, so the stored TCP port and then the label mode
        // decide.
        var isPathMode = trimmed.Length == 0
            || string.Equals(trimmed, "ping", StringComparison.OrdinalIgnoreCase)
            || string.Equals(trimmed, "trace", StringComparison.OrdinalIgnoreCase);
        if (!isPathMode)
        {
            return trimmed;
        }

        // Only the first ';'-separated entry counts: "8080;22" gives TCP:8080. If the first entry
        // is invalid, the label is used even when later ports are valid. Split always returns at
        // least one element.
        var firstPort = (tcpPorts ?? string.Empty).Split(';', StringSplitOptions.TrimEntries)[0];
        if (int.TryParse(firstPort, NumberStyles.None, CultureInfo.InvariantCulture, out var port)
            && port is >= MinTcpPort and <= MaxTcpPort)
        {
            return Tcp(port).Canonical;
        }

        var label = labelMode?.Trim();
        if (!string.IsNullOrEmpty(label))
        {
            // The label is returned unchecked. FromStoredEntry's Parse decides whether it is
            // honoured.
            return label;
        }

        return null;
    }

    /// <summary>The sentence used when what was typed is a spelling this probe engine does not have.</summary>
    private static string SupportedSentence =>
        "Monitor Mode probes " + string.Join(", ", Offered.Select(static m => m.Canonical))
        + $" or TCP:<port> with a port between {MinTcpPort} and {MaxTcpPort}.";

    /// <inheritdoc />
    public bool Equals(MonitorProbeMode? other) =>
        other is not null && Kind == other.Kind && TcpPort == other.TcpPort;

    /// <inheritdoc />
    public override bool Equals(object? obj) => Equals(obj as MonitorProbeMode);

    /// <inheritdoc />
    public override int GetHashCode() => HashCode.Combine(Kind, TcpPort);

    /// <summary>
    /// Static initializers run in textual order. Offered, below, reads these four, so they must
    /// stay above it or Offered would hold nulls.
    /// </summary>
    public static MonitorProbeMode Icmp { get; } = new(MonitorProbeKind.Icmp, null, "ICMP");

    public static MonitorProbeMode Arp { get; } = new(MonitorProbeKind.Arp, null, "ARP");

    /// <summary>The DNS/UDP-53 probe spelling.</summary>
    public static MonitorProbeMode Dns { get; } = new(MonitorProbeKind.Dns, null, "UDP:53");

    /// <summary>The NTP/UDP-123 probe spelling.</summary>
    public static MonitorProbeMode Ntp { get; } = new(MonitorProbeKind.Ntp, null, "UDP:123");

    /// <summary>
    /// The probes Monitor Mode offers: ICMP and ARP, then the stock TCP ports (443, 80, 22, 3389,
    /// 8080), then the DNS and NTP UDP probes.
    /// </summary>
    public static IReadOnlyList<MonitorProbeMode> Offered { get; } =
    [
        Icmp,
        Arp,
        Tcp(443),
        Tcp(80),
        Tcp(22),
        Tcp(3389),
        Tcp(8080),
        Dns,
        Ntp,
    ];
}
