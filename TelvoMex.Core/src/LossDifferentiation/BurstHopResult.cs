using System.Linq;

namespace TelvoMex.Core.LossDifferentiation;

/// <summary>
/// Per-hop result of a burst MTR run, used to differentiate node loss from link loss.
///
/// Burst MTR sends rapid packets at each hop, decrementing TTL to force responses
/// from each node. The loss profile across hops tells us where loss originates:
/// - Node loss: One hop shows loss, subsequent hops recover
/// - Link loss: Loss continues through all remaining hops
/// </summary>
public record BurstHopResult(
    int Ttl,
    string? IpAddress,
    int Sent,
    int Received,
    double? NodeLossPercent,
    double? LinkLossPercent,
    double? AvgRttMs
);
