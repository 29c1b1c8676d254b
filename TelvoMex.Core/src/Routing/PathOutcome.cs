/*
 * Where a traced path ends: forwarded onward, discarded, delivered locally, or unresolvable.
 */
namespace TelvoMex.Core.Routing
{
    public enum PathOutcome
    {
        Forwards = 0,
        Discards = 1,
        DeliveredLocally = 2,
        Unresolvable = 3
    }
}
