namespace TelvoMex.Core.Probing
{
    // What the live one-hop raw-ICMP check found.
    public enum RawIcmpTracerouteOutcome
    {
        Unmeasured = 0,
        Unconfirmed = 1,
        Confirmed = 2,
        Refused = 3
    }
}
