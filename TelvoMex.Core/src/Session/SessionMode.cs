/*
 * What a session shows: trace, monitor, both, or the dashboard.
 */
namespace TelvoMex.Core.Session
{
    public enum SessionMode
    {
        Trace = 0,
        Monitor = 1,
        Both = 2,
        Dashboard = 3,
    }
}
