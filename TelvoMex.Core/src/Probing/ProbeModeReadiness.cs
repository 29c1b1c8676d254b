/*
 * Whether a probe mode is ready, not yet measured, or refused.
 */
namespace TelvoMex.Core.Probing
{
    public enum ProbeModeReadiness
    {
        Ready = 0,
        NotMeasured = 1,
        Refused = 2
    }
}
