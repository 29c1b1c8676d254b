namespace TelvoMex.Platform.Abstractions;

/// <summary>
/// The result of a passive ARP-table probe for an IP; a backend that cannot read the table reports the
/// <see cref="ArpProbeOutcome.Unsupported"/> branch with a reason.
/// </summary>
public sealed record ArpProbeResult(ArpProbeOutcome Outcome, string? MacAddress, string? Reason)
{
    /// <summary>
    /// One shared instance; records compare by value, so equality checks work either way.
    /// </summary>
    public static ArpProbeResult NoResponse { get; } = new(ArpProbeOutcome.NoResponse, null, null);

    /// <summary>
    /// A resolved result never carries a reason, and an unsupported one never carries a MAC.
    /// </summary>
    public static ArpProbeResult Resolved(string macAddress) =>
        new(ArpProbeOutcome.Resolved, macAddress, null);

    public static ArpProbeResult Unsupported(string reason) =>
        new(ArpProbeOutcome.Unsupported, null, reason);
}
