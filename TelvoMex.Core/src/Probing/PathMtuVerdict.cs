namespace TelvoMex.Core.Probing
{
    // Each member names a conclusion the operator can draw from the findings behind it, and nothing stronger.
    public enum PathMtuVerdict
    {
        Measured = 0,
        ReachedCeiling = 1,
        Inconclusive = 2,
        Unreachable = 3,
        Unsupported = 4,
        InvalidTarget = 5,

        // Names callers use for the same conclusions: an MTU established between the largest size
        // that passed and the smallest refused (Measured), every size up to the ceiling passing
        // (ReachedCeiling), and a size left unanswered after its retry (Inconclusive).
        Discovered = Measured,
        Bracketed = Measured,
        CeilingReached = ReachedCeiling,
        Unanswered = Inconclusive
    }
}
