/*
 * Result of a retrieval attempt: not tried, retrieved, partial, left on the device, or failed.
 */
namespace TelvoMex.Core.Tools
{
    public enum RetrievalOutcome
    {
        NotAttempted = 0,
        Retrieved,
        Partial,
        LeftOnDevice,
        Failed
    }
}
