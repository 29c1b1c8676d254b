using TelvoMex.UI.ViewModels;

namespace TelvoMex.UI.Controls;

/// <summary>
/// One hop of a trace as the topology drawings need it, read from a <see cref="HopRowViewModel"/>
/// at draw time. Shared by <see cref="TopologyCanvasControl"/> (on screen) and
/// <see cref="TopologyPngRenderer"/> (export) so both lay out and colour hops the same way.
/// </summary>
public sealed record TopologyNode(
    int Ttl,
    string Address,
    string HostName,
    double? LastRttMs,
    double? DeltaLatencyMs,
    double LossPercent,
    IReadOnlyList<double?> Sparkline)
{
    /// <summary>A hop that never answered shows as "*".</summary>
    public bool IsSilent => string.IsNullOrWhiteSpace(Address) || Address == "*";

    /// <summary>Loss bands: under 1 % healthy, under 20 % degraded, else failing; silent hops are unknown.</summary>
    public TopologyHealth Health =>
        IsSilent ? TopologyHealth.Unknown
        : LossPercent < 1 ? TopologyHealth.Good
        : LossPercent < 20 ? TopologyHealth.Degraded
        : TopologyHealth.Bad;

    /// <summary>Snapshots the hop rows in TTL order.</summary>
    public static IReadOnlyList<TopologyNode> FromHops(IEnumerable<HopRowViewModel>? hops)
    {
        if (hops is null) return [];
        return hops
            .Select(h => new TopologyNode(
                h.Ttl,
                h.IpAddress ?? "",
                h.HostName ?? "",
                Positive(h.LastRttMs),
                h.DeltaLatencyMs,
                h.WindowLossPercent,
                ((IEnumerable<double?>?)h.SparklineValues)?.ToArray() ?? []))
            .OrderBy(n => n.Ttl)
            .ToArray();
    }

    private static double? Positive(double? value) => value is > 0 ? value : null;

    /// <summary>
    /// Horizontal centres for the source plus <paramref name="hopCount"/> nodes across
    /// <paramref name="width"/>, with <paramref name="margin"/> kept free on each side.
    /// </summary>
    public static double[] LayoutX(int hopCount, double width, double margin)
    {
        var count = hopCount + 1;
        var xs = new double[count];
        var usable = Math.Max(0, width - 2 * margin);
        for (var i = 0; i < count; i++)
            xs[i] = count == 1 ? width / 2 : margin + usable * i / (count - 1);
        return xs;
    }
}

/// <summary>Colour class of a hop in the topology drawings.</summary>
public enum TopologyHealth
{
    Unknown,
    Good,
    Degraded,
    Bad,
}
