/*
 * The three states a probe scheduler reports through its State property.
 */
namespace TelvoMex.Core.Scheduling
{
    public enum SchedulerState
    {
        Stopped = 0,
        Running = 1,
        Paused = 2
    }
}
