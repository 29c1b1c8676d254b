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
        InvalidTarget = 5
    }
}
