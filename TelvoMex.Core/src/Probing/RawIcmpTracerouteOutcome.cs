namespace TelvoMex.Core.Probing
{
    // What the live one-hop raw-ICMP check found.
    public enum RawIcmpTracerouteOutcome
    {
        Unmeasured = 0,
        Unconfirmed = 1,
        Confirmed = 2,
        Refused = 3,

        // What the outcomes mean for the probe path: a confirmed raw socket is usable (available),
        // a refused one unusable, and an unconfirmed measurement inconclusive.
        Usable = Confirmed,
        Available = Confirmed,
        Unusable = Refused,
        Inconclusive = Unconfirmed
    }
}
