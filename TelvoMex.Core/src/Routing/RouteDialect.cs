/*
 * Router command-line families whose route output the routing code tells apart.
 */
namespace TelvoMex.Core.Routing
{
    public enum RouteDialect
    {
        IosFamily = 0,
        NxOs = 1,
        IosXr = 2,
        Junos = 3,
        Eos = 4,
        AosCx = 5,
        ArubaOsMobility = 6
    }
}
