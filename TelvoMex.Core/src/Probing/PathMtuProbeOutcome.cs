namespace TelvoMex.Core.Probing
{
    /// <summary>
    /// The result of one path MTU probe at one size.
    /// </summary>
    public enum PathMtuProbeOutcome
    {
        /// <summary>Echo reply — the full on-wire packet size reached the target.</summary>
        Passed = 0,
        /// <summary>Peer's ICMP Destination Unreachable (Fragmentation needed) received.</summary>
        TooBig = 1,
        /// <summary>No verifiable answer within the probe timeout (silence, TTL expiry, any other error).</summary>
        NoReply = 2,
        /// <summary>The platform refuses Don't-Fragment sends outright.</summary>
        Unsupported = 3
    }
}
