/*
 * What a route's next hop does: forward, recurse, connected, receive or discard.
 */
namespace TelvoMex.Core.Routing
{
    public enum NextHopKind
    {
        Forwarding = 0,
        Recursive = 1,
        Connected = 2,
        Receive = 3,
        Discard = 4
    }
}
