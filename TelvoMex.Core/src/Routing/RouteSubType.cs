/*
 * Finer category within a route's protocol: OSPF inter-area, external and NSSA types, EIGRP
 * external, IS-IS levels and per-user statics.
 */
namespace TelvoMex.Core.Routing
{
    public enum RouteSubType
    {
        None = 0,
        OspfInterArea = 1,
        OspfExternal1 = 2,
        OspfExternal2 = 3,
        OspfNssa1 = 4,
        OspfNssa2 = 5,
        EigrpExternal = 6,
        IsIsLevel1 = 7,
        IsIsLevel2 = 8,
        IsIsInterArea = 9,
        IsIsSummary = 10,
        StaticPerUser = 11,
        StaticPeriodicDownload = 12
    }
}
