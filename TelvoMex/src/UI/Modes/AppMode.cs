namespace TelvoMex.UI.Modes;

/// <summary>
/// The pages of the main window. MainWindowViewModel.SetMode switches between them,
/// and <c>--mode</c> names them on the command line through <see cref="AppModeCatalog"/>.
/// </summary>
public enum AppMode
{
    /// <summary>Traceroute tabs.</summary>
    Trace,
    /// <summary>The monitoring dashboard.</summary>
    Monitor,
    /// <summary>iPerf3 bandwidth tests.</summary>
    IPerf,
    /// <summary>The same page as <see cref="IPerf"/>, under the protocol's own name.</summary>
    IPerf3 = IPerf,
    /// <summary>SNMP polling and discovery.</summary>
    Snmp,
    /// <summary>OUI / MAC vendor lookup.</summary>
    OuiLookup,
    /// <summary>Multicast join and capture.</summary>
    Multicast,
    /// <summary>CDP/LLDP and other layer-2 frames.</summary>
    L2Inspector,
    /// <summary>Pasted routing-table analysis.</summary>
    RoutingAnalyzer,
    /// <summary>Subnet calculator and visualizer.</summary>
    Subnet,
    /// <summary>This machine's network context.</summary>
    SystemContext,
}

/// <summary>
/// The command-line names of <see cref="AppMode"/> values, used by <c>--mode</c> and its help text.
/// </summary>
public static class AppModeCatalog
{
    private static readonly (string Name, AppMode Mode)[] Entries =
    {
        ("trace", AppMode.Trace),
        ("monitor", AppMode.Monitor),
        ("iperf", AppMode.IPerf),
        ("snmp", AppMode.Snmp),
        ("oui", AppMode.OuiLookup),
        ("multicast", AppMode.Multicast),
        ("l2", AppMode.L2Inspector),
        ("routing", AppMode.RoutingAnalyzer),
        ("subnet", AppMode.Subnet),
        ("system", AppMode.SystemContext),
    };

    /// <summary>Every name <c>--mode</c> accepts, in menu order.</summary>
    public static IReadOnlyList<string> CliNames { get; } = Entries.Select(e => e.Name).ToArray();

    /// <summary>Resolves a <c>--mode</c> value, case-insensitively; null or unknown gives false.</summary>
    public static bool TryParseCliName(string? name, out AppMode mode)
    {
        foreach (var (entryName, entryMode) in Entries)
        {
            if (string.Equals(entryName, name?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                mode = entryMode;
                return true;
            }
        }

        mode = AppMode.Trace;
        return false;
    }
}
