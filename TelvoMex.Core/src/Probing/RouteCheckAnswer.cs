namespace TelvoMex.Core.Probing
{
    // What the operating system answered to a single asked-about destination: definitely a route, definitely none,
    // or not knowing either way.
    internal enum RouteCheckAnswer
    {
        RouteExists = 0,
        NoRoute = 1,
        Unknown = 2
    }
}
