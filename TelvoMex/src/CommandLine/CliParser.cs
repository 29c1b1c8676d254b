using System.Globalization;
using TelvoMex.Core.Dashboard;
using TelvoMex.UI.Modes;

namespace TelvoMex.App.CommandLine;

internal static class CliParser
{
    private enum PositionalContext
    {
        /// <summary>The last value-taking verb was --trace (or nothing has been seen yet).</summary>
        Trace,
        /// <summary>The last value-taking verb was --monitor.</summary>
        Monitor,
        /// <summary>A naming verb (--iperf/--snmp/--oui/--subnet) or --mode owns the current positional.</summary>
        None,
    }

    // Friendly spellings are always case-insensitive (T20). Built-in flags keep their case-sensitive Unix
    // contract — see CliFlagTable (T19).
    private static readonly Dictionary<string, string> ProbeAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["icmp"] = "icmp", ["ping"] = "icmp",
        ["udp"] = "udp", ["ecmp"] = "udp", ["udp/ecmp"] = "udp",
        ["tcp"] = "tcp", ["syn"] = "tcp", ["tcpsyn"] = "tcp", ["tcp-syn"] = "tcp", ["tcp syn"] = "tcp",
        ["arp"] = "arp",
    };

    /// <summary>T26 — canonical DSCP class names (the TraceTabViewModel match keys; ViewModels avoid Avalonia).</summary>
    private static readonly Dictionary<string, string> DscpAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["default"] = "Default (0)", ["be"] = "Default (0)", ["cs0"] = "Default (0)", ["0"] = "Default (0)",
        ["ef"] = "EF (46)", ["46"] = "EF (46)",
        ["af41"] = "AF41 (34)", ["34"] = "AF41 (34)",
        ["af31"] = "AF31 (26)", ["26"] = "AF31 (26)",
    };

    /// <summary>T26 — canonical --paths/--max-paths values (Path Discovery count; "All" = max range).</summary>
    private static readonly Dictionary<string, string> PathsAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["1"] = "1", ["2"] = "2", ["4"] = "4", ["8"] = "8", ["16"] = "16", ["all"] = "All", ["max"] = "All",
    };

    private static string Choices(IEnumerable<string> values) => string.Join(", ", values);

    /// <summary>
    /// Parses the process command line. Total (a usage error becomes
    /// <see cref="CliOptions.UsageError"/>, never an exception) and side-effect free.
    /// Options parse anywhere; bare tokens are positional targets whose column is set by the last
    /// value-taking verb.
    /// </summary>
    public static CliOptions Parse(string[] args)
    {
        // Options start empty, and Parse only fills in what the arguments name. Failures set
        // UsageError or UnknownFlag and return this same instance with whatever was parsed before
        // the failure.
        var o = new CliOptions();
        // A null array is treated as an empty command line, so what comes back depends only on
        // what the empty argument list triggers.
        args ??= [];

        // Exit-style requests are honoured wherever they appear (conventional, and lets a user check
        // the text without also spelling out everything else).
        foreach (var token in args)
        {
            // This pre-pass means a help request placed after a bad option is still recorded,
            // because the main loop can return early. For example, "--port x --help" fails on the
            // port but ShowHelp is already set.
            if (token is "--help" or "-h" or "-?" or "/?") o.ShowHelp = true;
            else if (token == "--version") o.ShowVersion = true;
            else if (token == "--about") o.ShowAbout = true;
        }

        // Bare tokens that come before any verb count as trace targets, so "telvomex a b" traces
        // both a and b.
        var positionalContext = PositionalContext.Trace;

        for (var i = 0; i < args.Length; i++)
        {
            var token = args[i];
            // Empty tokens are skipped silently. They are neither targets nor an error.
            if (string.IsNullOrEmpty(token)) continue;
            // IsOptionToken also treats a leading '/' as an option, so a bare token starting with
            // '/' never becomes a target.
            if (!IsOptionToken(token))
            {
                switch (positionalContext)
                {
                    case PositionalContext.Trace: o.TraceTargets.Add(token); break;
                    case PositionalContext.Monitor: o.MonitorTargets.Add(token); break;
                    default:
                        // After a naming verb has taken its single value, any further bare token
                        // is rejected rather than being attached to another list.
                        return Fail(o, $"Unexpected argument '{token}'. Single-host options such as --iperf/--snmp/--oui/--subnet take exactly one value.");
                }
                continue;
            }

            if (!CliFlagTable.TryResolve(token, out var flag))
            {
                // An unknown flag stops parsing at once. Only the first unknown token is reported,
                // and UsageError stays unset.
                o.UnknownFlag = token;
                return o;
            }

            if (flag.Category == CliCategory.Reserved)
            {
                // T25 — a *recognised but not yet implemented* option. Rejected, never honoured: the
                // contract (docs/specs/headless-cli.md §Planned verbs) is that every documented verb
                // performs its documented effect or fails clearly.
                return Fail(o, $"Option '{token}' is reserved for a planned headless CLI mode and is not implemented yet.");
            }

            string? value = null;
            switch (flag.Arity)
            {
                // A required value must not start with '-'. A token starting with '/' is still
                // accepted as a value, so a path like "/tmp/x" works.
                case CliArity.RequiredValue:
                    // A following '-'-token cannot be the value — reject rather than consume it.
                    if (i + 1 >= args.Length || !IsValueToken(args[i + 1]))
                        return Fail(o, $"Option '{token}' requires a value ({flag.ValuePlaceholder}).");
                    value = args[++i];
                    break;
                case CliArity.OptionalValue:
                    // An optional value is consumed only when the next token looks like a value.
                    // Otherwise the flag stands alone and value stays null.
                    if (i + 1 < args.Length && IsValueToken(args[i + 1])) value = args[++i];
                    break;
                case CliArity.LegacyValue:
                    // The legacy form takes whatever token follows as its value.
                    if (i + 1 < args.Length) value = args[++i];
                    break;
            }

            switch (flag.Primary)
            {
                case "--monitor":
                    positionalContext = PositionalContext.Monitor; // values follow as targets
                    break;

                case "--trace":
                    // Documented alias of the default positional form (T25).
                    positionalContext = PositionalContext.Trace;
                    break;

                case "--iperf":
                    o.IPerfHost = value;
                    positionalContext = PositionalContext.None;
                    break;

                case "--snmp":
                    o.SnmpHost = value;
                    positionalContext = PositionalContext.None;
                    break;

                case "--multicast":
                    o.Multicast = true;
                    o.MulticastGroup = value;
                    positionalContext = PositionalContext.None;
                    break;

                case "--l2":
                    o.L2 = true;
                    positionalContext = PositionalContext.None;
                    break;

                case "--oui":
                    o.OuiMac = value;
                    positionalContext = PositionalContext.None;
                    break;

                case "--subnet":
                    o.SubnetCidr = value;
                    positionalContext = PositionalContext.None;
                    break;

                case "--mode":
                    // Value may be null only if the flag table lets --mode omit its value. In that
                    // case the catalog decides whether null is rejected.
                    if (!AppModeCatalog.TryParseCliName(value, out var mode))
                        return Fail(o, $"Invalid mode '{value}'. Valid modes: {Choices(AppModeCatalog.CliNames)}.");
                    o.RequestedMode = mode;
                    // The mode also decides which list later bare tokens join, so "--mode monitor
                    // a b" adds a and b as monitor targets.
                    positionalContext = mode switch
                    {
                        AppMode.Trace => PositionalContext.Trace,
                        AppMode.Monitor => PositionalContext.Monitor,
                        _ => PositionalContext.None,
                    };
                    break;

                case "--probe":
                    // The null-forgiving operator relies on --probe being a required-value flag.
                    // The same applies to --dscp and --paths below.
                    if (!ProbeAliases.TryGetValue(value!, out var probe))
                        return Fail(o, $"Invalid probe protocol '{value}'. Valid values: {Choices(["icmp", "udp", "tcp", "arp"])}.");
                    o.ProbeMode = probe;
                    break;

                case "--port":
                    // InvariantCulture with NumberStyles.Integer accepts surrounding whitespace
                    // and a leading sign, and the range check then rejects 0 and negative values.
                    if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var port) ||
                        port is < 1 or > 65535)
                        return Fail(o, $"Invalid port '{value}'. Expected an integer between 1 and 65535.");
                    o.Port = port;
                    break;

                case "--dscp":
                    if (!DscpAliases.TryGetValue(value!, out var dscp))
                        return Fail(o, $"Invalid DSCP class '{value}'. Valid values: {Choices(["default", "ef", "af41", "af31"])} (or 0, 46, 34, 26).");
                    o.Dscp = dscp;
                    break;

                case "--interval":
                    // NaN is checked because every comparison with NaN is false, so it would
                    // otherwise pass the range test. Infinity is rejected by the upper bound of
                    // 3600.
                    if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var interval) ||
                        double.IsNaN(interval) || interval <= 0 || interval > 3600)
                        return Fail(o, $"Invalid interval '{value}'. Expected seconds greater than 0 and at most 3600.");
                    o.IntervalSeconds = interval;
                    break;

                case "--paths":
                    if (!PathsAliases.TryGetValue(value!, out var paths))
                        return Fail(o, $"Invalid path count '{value}'. Valid values: {Choices(["1", "2", "4", "8", "16", "all"])}.");
                    o.MaxPaths = paths;
                    break;

                case "--no-start": o.NoStart = true; break;
                case "--import": o.ImportPath = value; break;
                case "--preset": o.PresetName = value; break;
                case "--airgap": o.Airgap = true; break;
                case "--new-window": o.NewWindow = true; break;
                case "--selftest": o.SelfTest = true; break;
                case "--check-updates-now": o.CheckUpdatesNow = true; break;
                case "--iperf-server":
                    o.IPerfServer = true;
                    // A port that is missing or does not parse still enables server mode, and
                    // IPerfServerPort keeps its earlier value.
                    if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var serverPort))
                        o.IPerfServerPort = serverPort;
                    break;
                case "--help": o.ShowHelp = true; break;
                case "--version": o.ShowVersion = true; break;
                case "--about": o.ShowAbout = true; break;
                case "--logFolder":
                    // An empty value would point the sink at the working directory (Path.Combine("") is
                    // relative); treat it as unset.
                    if (!string.IsNullOrEmpty(value)) o.LogFolder = value;
                    break;
                case "--verbose": o.Verbose = true; break;
            }
        }

        return Validate(o);
    }

    private static CliOptions Validate(CliOptions o)
    {
        // Help, version and similar requests skip every cross-option check, so "--help --no-start"
        // never reports a usage error.
        if (o.IsTerminalCommand) return o; // suppress all startup side effects; nothing more to check

        var hasTrace = o.TraceTargets.Count > 0;
        // Import and preset both feed the Monitor dashboard, so they count as Monitor intent even
        // when no Monitor target is given.
        var hasMonitor = o.MonitorTargets.Count > 0 || o.ImportPath is not null || o.PresetName is not null;

        // The ARP probe is Monitor-only: it has no equivalent in the Trace probe-mode wiring, and
        // letting it fall through to ICMP would mislabel the capability. Reject explicitly.
        if (o.ProbeMode == "arp" && !hasMonitor && o.RequestedMode != AppMode.Monitor)
            return Fail(o, "--probe arp is only available in Monitor mode. Use --monitor <target> (ARP is not a traceroute probe protocol).");

        // DNS and NTP are server ports, so --probe udp --port 53 selects a real Monitor probe; any other
        // UDP port has no Monitor probe and is rejected when Monitor targets are requested.
        if (o.ProbeMode == "udp" && o.Port is { } dnsOrNtpPort &&
            !MonitorProbeMode.Parse($"UDP:{dnsOrNtpPort}").IsHonoured &&
            (hasMonitor || o.RequestedMode == AppMode.Monitor))
            return Fail(o, $"--probe udp --port {dnsOrNtpPort} is not a Monitor probe TelvoMex can run. " +
                           $"Monitor Mode has a DNS probe ({MonitorProbeMode.Dns.Canonical}) and an NTP " +
                           $"probe ({MonitorProbeMode.Ntp.Canonical}) and no probe for an arbitrary UDP port; " +
                           "use --probe tcp --port for a TCP service check.");

        // --port is only allowed when some consumer of it is present. Each feature flag, and each
        // matching --mode, counts as one.
        if (o.Port is not null && !hasMonitor && o.IPerfHost is null && o.SnmpHost is null && !o.Multicast &&
            o.RequestedMode is not (AppMode.Monitor or AppMode.IPerf3 or AppMode.Snmp or AppMode.Multicast))
            return Fail(o, "--port has no effect on trace probing. Use it with --monitor, --iperf, --snmp or --multicast.");

        // --no-start suppresses an automatic start; with no GUI intent at all there is nothing to start,
        // and a bare "--no-start" invocation would fall through to a silent default launch. Reject it
        // rather than quietly ignoring it.
        if (o.NoStart && !o.HasGuiIntent)
            return Fail(o, "--no-start needs a target — it suppresses the automatic start of one.");

        // Positional Trace targets are advertised together; the naming verbs below are single-host
        // options. Mixing them in one instance has no defined behaviour, and a second Trace window is
        // exactly what --new-window is for.
        if (hasTrace && (o.IPerfHost is not null || o.SnmpHost is not null || o.OuiMac is not null))
            return Fail(o, "Positional trace targets cannot be combined with --iperf, --snmp or --oui. Launch a second instance with --new-window instead.");

        return o;
    }

    private static CliOptions Fail(CliOptions o, string message)
    {
        // Only the message is set. Fields parsed before the failure stay on the options object.
        o.UsageError = message;
        return o;
    }

    // A token starting with '-' or '/' is an option; a value is any non-empty token not starting with '-'.

    internal static bool IsOptionToken(string token) => token.Length > 0 && (token[0] == '-' || token[0] == '/');

    /// <summary>
    /// A '/' token is both a valid option and a valid value. Which one it is depends on whether a
    /// value-taking flag comes before it.
    /// </summary>
    internal static bool IsValueToken(string token) => token.Length > 0 && token[0] != '-';
}
