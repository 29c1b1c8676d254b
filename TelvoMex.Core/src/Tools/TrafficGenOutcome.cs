/*
 * How a traffic generation run ended: completed, cancelled or failed.
 */
namespace TelvoMex.Core.Tools
{
    public enum TrafficGenOutcome
    {
        Completed = 0,
        Cancelled,
        Failed
    }
}
