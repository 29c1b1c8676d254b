namespace TelvoMex.Core.Probing
{
    /// <summary>
    /// The result of one path MTU probe at one size.
    /// </summary>
    public enum PathMtuProbeOutcome
    {
        Passed = 0,
        TooBig = 1,
        NoReply = 2,
        Unsupported = 3
    }
}
