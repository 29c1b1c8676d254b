/*
 * Bit flags on a route, each a power of two so that several combine in one value.
 */
using System;

namespace TelvoMex.Core.Routing
{
    [Flags]
    public enum RouteFlags
    {
        None = 0,
        CandidateDefault = 1,
        Replicated = 2,
        NextHopOverride = 4,
        Attached = 8
    }
}
