/*
 * Kinds of line in route output, including wrapped route starts and next-hop continuations.
 */
namespace TelvoMex.Core.Routing.Grammars
{
    internal enum RouteLineKind
    {
        Legend,
        Header,
        RouteStart,
        WrappedRouteStart,
        NextHopContinuation,
        Noise
    }
}
