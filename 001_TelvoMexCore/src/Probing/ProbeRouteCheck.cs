using System.Diagnostics.CodeAnalysis;

namespace TelvoMex.Core.Probing
{
    // The one place that asks the operating system which egress address, interface, and next hop it would
    // choose for a given destination.
    internal static class ProbeRouteCheck
    {
        // The default traceroute port, used here as the destination to ask the OS's route-selection call about.
        internal const int CheckPort = 33434;
    }
}
