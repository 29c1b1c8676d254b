namespace TelvoMex.Core.IPerf;

public record IPerfConfig {
    public IPerfMode Mode { get; init; }
    public string Target { get; init; } = "";
    public int Port { get; init; } = 5201;
    public IPerfProtocol Protocol { get; init; }
    public IPerfDirection Direction { get; init; }
    public int DurationSeconds { get; init; } = 10;
    public int Streams { get; init; } = 1;
    public int BufferSize { get; init; } = 128 * 1024; // 128 KB
    /// <summary>
    /// Bits per second, not bytes.
    /// </summary>
    public long? BandwidthBitsPerSec { get; init; } // null = unlimited
    /// <summary>
    /// TryApplyDscp treats any value &lt;= 0 as NotRequested, so 0 cannot ask for DSCP 0
    /// explicitly.
    /// </summary>
    public int DscpValue { get; init; } = 0; // 0 = not set
    public int IntervalSeconds { get; init; } = 1;
    public int? SocketBufferSize { get; init; } // null = system default
    /// <summary>
    /// The local Source NIC the test binds to.
    /// </summary>
    public string? SourceAddress { get; init; } // null = OS default route

    /// <summary>
    /// Force the test endpoints to IPv6 (the <c>-6/--version6</c> flag).
    /// </summary>
    public bool ForceIPv6 { get; init; }

    /// <summary>
    /// Use 64-bit UDP counters in the test protocol
    /// (<c>--udp-counters-64bit</c>).
    /// </summary>
    public bool UdpCounters64Bit { get; init; }
}
