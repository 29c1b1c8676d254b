namespace TelvoMex.Core.Probing;

/// <summary>
/// Memory-optimized probe result for lightweight background sampling.
/// </summary>
/// <remarks>
/// This struct provides memory efficiency for high-frequency probing scenarios
/// where only RTT and response type matter. For full probe results, use <see cref="ProbeResult"/>.
/// 
/// <para><b>Timeout Sentinel:</b></para>
/// <para>
/// Timeouts are encoded as <c>float.NaN</c> for the RttMs field. Use <see cref="IsTimeout"/>
/// to check for timeout, which properly handles NaN comparison semantics.
/// </para>
/// </remarks>
public readonly record struct CompactProbeRecord
{
    /// <summary>
    /// Round-trip time in milliseconds. NaN indicates timeout (no response received).
    /// </summary>
    public required float RttMs { get; init; }

    /// <summary>
    /// ICMP type from response (0 = Echo Reply, 11 = Time Exceeded, 3 = Dest Unreachable).
    /// </summary>
    public byte IcmpType { get; init; }

    /// <summary>
    /// ICMP code from response (disambiguates unreachable reasons).
    /// </summary>
    public byte IcmpCode { get; init; }

    /// <summary>
    /// True if this probe timed out (no response received).
    /// </summary>
    /// <remarks>
    /// Uses <c>float.IsNaN()</c> to properly handle IEEE 754 NaN comparison semantics.
    /// NaN != NaN, so direct equality checks would fail.
    /// </remarks>
    public bool IsTimeout => float.IsNaN(RttMs);

    /// <summary>
    /// Creates a compact record representing a timeout (no response).
    /// </summary>
    public static CompactProbeRecord Timeout() =>
        new() { RttMs = float.NaN };

    /// <summary>
    /// Converts a full ProbeResult to a compact record, discarding non-essential metadata.
    /// </summary>
    public static CompactProbeRecord FromProbeResult(ProbeResult result) =>
        new()
        {
            RttMs = result.RttMs.HasValue ? (float)result.RttMs.Value : float.NaN,
            IcmpType = result.IcmpType ?? 0,
            IcmpCode = result.IcmpCode ?? 0
        };
}
