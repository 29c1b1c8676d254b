/*
 * Source protocol of a route entry, from local and connected through the routing protocols, with
 * Mixed and Other as catch-alls.
 */
namespace TelvoMex.Core.Routing
{
    public enum RouteProtocol
    {
        Local = 0,
        Connected = 1,
        Static = 2,
        Rip = 3,
        Ospf = 4,
        Eigrp = 5,
        IsIs = 6,
        Bgp = 7,
        Mobile = 8,
        Odr = 9,
        Nhrp = 10,
        Lisp = 11,
        Omp = 12,
        Application = 13,
        Mixed = 14,
        Other = 15
    }
}
