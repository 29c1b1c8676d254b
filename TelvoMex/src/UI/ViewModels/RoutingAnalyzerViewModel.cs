using System.Collections.ObjectModel;
using System.Net;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using TelvoMex.Core.Routing;

namespace TelvoMex.UI.ViewModels;

/// <summary>
/// The Routing Analyzer page: pasted <c>show ip route</c> / <c>show ipv6 route</c> text is read by
/// <see cref="RouteTextParser"/> into a <see cref="RouteTable"/>, listed in <see cref="Routes"/> with
/// the lines it did not understand in <see cref="Unparsed"/>; a destination is then resolved
/// (<see cref="RouteTable.Resolve"/>) to the winning route and every path it leaves by.
/// </summary>
public sealed partial class RoutingAnalyzerViewModel : ObservableObject
{
    private readonly ILogger<RoutingAnalyzerViewModel> _logger;

    public RoutingAnalyzerViewModel(ILogger<RoutingAnalyzerViewModel> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>The pasted route text.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ParseCommand))]
    private string _routeText = string.Empty;

    /// <summary>The address to resolve against the parsed table.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ResolveCommand))]
    private string _destinationText = string.Empty;

    [ObservableProperty] private string _statusText = "Paste the output of 'show ip route' and press Parse.";

    /// <summary>The resolution of <see cref="DestinationText"/>, as text.</summary>
    [ObservableProperty] private string _resolutionText = string.Empty;

    /// <summary>The table the last parse built; null before a parse or after a refusal.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ResolveCommand))]
    private RouteTable? _table;

    /// <summary>The last resolution; null before one.</summary>
    [ObservableProperty] private PacketEgress? _lastEgress;

    public ObservableCollection<RouteRow> Routes { get; } = [];

    public ObservableCollection<UnparsedLine> Unparsed { get; } = [];

    private bool CanParse() => !string.IsNullOrWhiteSpace(RouteText);

    [RelayCommand(CanExecute = nameof(CanParse))]
    private void Parse()
    {
        Routes.Clear();
        Unparsed.Clear();
        ResolutionText = string.Empty;
        LastEgress = null;

        var result = RouteTextParser.Parse(RouteText ?? string.Empty);
        Table = result.Table;
        if (!result.IsParsed)
        {
            StatusText = "Not parsed: " + result.RefusalReason;
            _logger.LogInformation("Route text refused: {Reason}", result.RefusalReason);
            return;
        }

        foreach (var route in EnumerateRoutes(result.Table!)) Routes.Add(route);
        foreach (var line in result.Table!.Unparsed) Unparsed.Add(line);
        StatusText = $"{result.Table.Count} route(s) read" +
                     (result.Table.Unparsed.Count > 0 ? $", {result.Table.Unparsed.Count} line(s) not understood." : ".");
    }

    private bool CanResolve() => Table is not null && !string.IsNullOrWhiteSpace(DestinationText);

    [RelayCommand(CanExecute = nameof(CanResolve))]
    private void Resolve()
    {
        if (Table is null) return;
        var text = DestinationText.Trim();
        if (!IPAddress.TryParse(text, out var destination))
        {
            ResolutionText = $"'{text}' is not an IP address.";
            return;
        }

        var egress = Table.Resolve(destination);
        LastEgress = egress;
        ResolutionText = Describe(egress);
    }

    [RelayCommand]
    private void Clear()
    {
        RouteText = string.Empty;
        DestinationText = string.Empty;
        Table = null;
        LastEgress = null;
        Routes.Clear();
        Unparsed.Clear();
        ResolutionText = string.Empty;
        StatusText = "Paste the output of 'show ip route' and press Parse.";
    }

    /// <summary>The table's routes in source order (wrapped rows, which carry no line, last).</summary>
    private static IEnumerable<RouteRow> EnumerateRoutes(RouteTable table) =>
        table.Routes.OrderBy(r => r.SourceLine == 0 ? int.MaxValue : r.SourceLine).Select(ToRow);

    private static RouteRow ToRow(Route route) => new(
        route.Prefix.ToString(),
        route.Origin.VendorCode,
        route.AdminDistance is int ad ? $"[{ad}/{route.Metric}]" : string.Empty,
        string.Join("; ", route.NextHops.Select(DescribeHop)),
        route.SourceLine);

    private static string DescribeHop(NextHop hop) => hop.Kind switch
    {
        NextHopKind.Connected => $"directly connected{(hop.Interface is null ? "" : ", " + hop.Interface)}",
        NextHopKind.Receive => $"local (receive){(hop.Interface is null ? "" : ", " + hop.Interface)}",
        NextHopKind.Discard => $"discard ({hop.Interface})",
        _ => $"via {hop.Address?.ToString() ?? "?"}{(hop.Interface is null ? "" : ", " + hop.Interface)}",
    };

    /// <summary>The resolution as the page shows it: the winning route, then each path, step by step.</summary>
    internal static string Describe(PacketEgress egress)
    {
        if (!egress.HasRoute)
            return $"{egress.Destination}: no route in this table covers it — the packet is dropped.";

        var sb = new StringBuilder();
        var winner = egress.Match!.Winner;
        sb.AppendLine($"{egress.Destination} → {winner.Prefix} ({winner.Origin.VendorCode}" +
                      (winner.AdminDistance is int ad ? $" [{ad}/{winner.Metric}]" : "") + ")" +
                      (egress.Paths.Count > 1 ? $", {egress.Paths.Count} paths ({egress.Sharing})" : ""));
        if (egress.Match.Covering.Count > 0)
            sb.AppendLine("  also covered by: " + string.Join(", ", egress.Match.Covering.Select(r => r.Prefix)));

        var n = 0;
        foreach (var path in egress.Paths)
        {
            n++;
            sb.Append($"  path {n}: ");
            sb.Append(string.Join(" ⇒ ", path.Steps.Select(s => $"{s.Route.Prefix} {DescribeHop(s.Hop)}")));
            sb.AppendLine();
            sb.Append("    ").Append(path.Outcome switch
            {
                PathOutcome.Forwards => $"forwards out {path.EgressInterface ?? "?"}" +
                                        (path.AdjacentNextHop is null ? "" : $" to {path.AdjacentNextHop}"),
                PathOutcome.Discards => $"discarded ({path.EgressInterface})",
                PathOutcome.DeliveredLocally => "delivered to this device",
                _ => "unresolvable: " + path.Reason,
            });
            if (path.ResolvedViaDefault) sb.Append(" (next hop resolved through the default route)");
            sb.AppendLine();
        }
        return sb.ToString().TrimEnd();
    }
}
