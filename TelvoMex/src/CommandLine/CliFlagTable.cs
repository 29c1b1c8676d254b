using System.Collections.Generic;
using System.Linq;
using TelvoMex.UI.Modes;

namespace TelvoMex.App.CommandLine
{
    // ─────────────────────────────────────────────────────────────────────────────
    // CliFlagTable — the single source of truth for the TelvoMex command line,
    // CLI-H / S0-1 (CLI-SPEC.md §3).
    //
    // CLI-SPEC.md §3 is a DELIVERABLE, not a proposal (CONSISTENCY-RULES R-PHASE-1
    // / R-ATTRIB-1): every surface queried this clean-room contract instead of
    // guessing — the help screen, the version line, the About attribution, the
    // terminal version display, the tray menu and the desktop-entry %actions.
    //
    // Before S0-1 the table existed in six independent copies — each file
    // re-stating the same rows as its own string literal. The 2026-08-31 audit
    // measured the cost: 17 of 22 code flags were missing from the command-center
    // mirror, while 3 README flags (--deep, --airgap-settings, --d) were wrong.
    // Six copies drift by construction; this table is now the only one.
    //
    // Placed under TelvoMex (not TelvoMex.Core) with no IO and no Argus: it
    // is pure data that the parser, the docs emitter and all five consumers
    // read. §3 is the contract; the 23:59 parity test (CHANGELOG Phase: RC-0)
    // is what holds /src/TelvoMex.App/Usage.cs to it.
    //
    // Order of definition IS the contract's row order (CLI-SPEC.md §3.1–§3.7):
    // VersionText and AboutText emit attribution in this order, and a test pins
    // it. Do not alphabetise.
    //
    // The reserved rows (--headless, --target, --duration, --csv, --xml, --json)
    // are modelled because §3.8 needs them present-but-unwired; no parser branch
    // references them (CliArgumentParser.cs, "Reserved — NOT honored in this
    // revision").
    // ─────────────────────────────────────────────────────────────────────────────
    internal static class CliFlagTable
    {
        /// <summary>
        /// ByName is built from this array during static initialisation, and the --mode row reads
        /// AppModeCatalog.CliNames then too, so that catalog must already be usable when this class
        /// is first touched.
        /// </summary>
        public static readonly IReadOnlyList<CliFlag> All = new[]
        {
            // ── Mode launchers (A1/CLI-D4) — also carried by protocol-association ──
            new CliFlag("--trace",     System.Array.Empty<string>(), CliArity.TargetList, CliCategory.ModeLaunchers,
                        "<target>...", new[]
                        {
                            "Open a trace tab for each target (the same as bare targets).",
                        }),
            new CliFlag("--monitor",   new[] { "-m" }, CliArity.TargetList, CliCategory.ModeLaunchers,
                        "<target>...", new[]
                        {
                            "Open Monitor mode and add each target to the dashboard.",
                            "Probing auto-starts unless --no-start is given.",
                        }),
            new CliFlag("--iperf",     System.Array.Empty<string>(), CliArity.RequiredValue, CliCategory.ModeLaunchers,
                        "<host>", new[]
                        {
                            "Open iPerf mode against <host> and start the test.",
                        }),
            new CliFlag("--snmp",      System.Array.Empty<string>(), CliArity.RequiredValue, CliCategory.ModeLaunchers,
                        "<host>", new[]
                        {
                            "Open SNMP mode against <host> and start discovery.",
                        }),
            new CliFlag("--multicast", System.Array.Empty<string>(), CliArity.OptionalValue, CliCategory.ModeLaunchers,
                        "[group]", new[]
                        {
                            "Open Multicast mode, optionally joining [group]",
                            "(default 224.0.0.251) and starting capture.",
                        }),
            new CliFlag("--l2",        System.Array.Empty<string>(), CliArity.None,          CliCategory.ModeLaunchers,
                        "", new[]
                        {
                            "Open the L2 Inspector (CDP/LLDP). Capture is started",
                            "from the UI — it needs an interface selection.",
                        }),
            new CliFlag("--oui",       System.Array.Empty<string>(), CliArity.RequiredValue, CliCategory.ModeLaunchers,
                        "<mac>", new[]
                        {
                            "Open OUI/MAC Lookup and resolve <mac> immediately.",
                        }),
            new CliFlag("--subnet",    System.Array.Empty<string>(), CliArity.RequiredValue, CliCategory.ModeLaunchers,
                        "<cidr>", new[]
                        {
                            "Open the Subnet Calculator on <cidr> (e.g. 10.0.0.0/24).",
                        }),
            new CliFlag("--mode",      System.Array.Empty<string>(), CliArity.RequiredValue, CliCategory.ModeLaunchers,
                        "<name>", new[]
                        {
                            "Switch to a named mode without giving it a target.",
                            "One of: " + string.Join(", ", AppModeCatalog.CliNames) + ".",
                        }),

            // ── Probe modifiers ──
            new CliFlag("--probe",     new[] { "-p" }, CliArity.RequiredValue,  CliCategory.ProbeModifiers,
                        "<proto>", new[]
                        {
                            "icmp | udp | tcp for trace + monitor targets;",
                            "arp is Monitor-mode only.",
                        }),
            new CliFlag("--port",      System.Array.Empty<string>(), CliArity.RequiredValue,  CliCategory.ProbeModifiers,
                        "<n>", new[]
                        {
                            "Destination port for --monitor (with --probe tcp/udp),",
                            "--iperf, --snmp and --multicast. Trace mode has no",
                            "port setting — passing it there is a usage error.",
                            "With --monitor --probe udp only 53 and 123 are accepted:",
                            "Monitor Mode has a DNS probe and an NTP probe and none",
                            "for an arbitrary UDP port.",
                        }),
            new CliFlag("--dscp",      System.Array.Empty<string>(), CliArity.RequiredValue,  CliCategory.ProbeModifiers,
                        "<class>", new[]
                        {
                            "DSCP marking for trace probes: default | ef | af41 | af31",
                            "(or the equivalent numbers 0, 46, 34, 26).",
                        }),
            new CliFlag("--interval",  System.Array.Empty<string>(), CliArity.RequiredValue,  CliCategory.ProbeModifiers,
                        "<seconds>", new[]
                        {
                            "Probe interval. Snapped to the nearest value the active",
                            "mode supports (trace: 0.5-10s, monitor: 1-60s).",
                        }),
            new CliFlag("--paths",     System.Array.Empty<string>(), CliArity.RequiredValue,  CliCategory.ProbeModifiers,
                        "<n>", new[]
                        {
                            "Maximum simultaneous ECMP paths per trace tab:",
                            "1 | 2 | 4 | 8 | 16 | all.",
                        }),
            new CliFlag("--no-start",  System.Array.Empty<string>(), CliArity.None,          CliCategory.ProbeModifiers,
                        "", new[]
                        {
                            "Pre-fill the target(s) but do not begin probing.",
                        }),

            // ── Bulk / session sources ──
            new CliFlag("--import",    System.Array.Empty<string>(), CliArity.RequiredValue,  CliCategory.BulkSession,
                        "<file.csv>", new[]
                        {
                            "Import Monitor-mode targets from a CSV",
                            "(target,label,group,probe_mode) and switch to Monitor.",
                        }),
            new CliFlag("--preset",    System.Array.Empty<string>(), CliArity.RequiredValue,  CliCategory.BulkSession,
                        "<name>", new[]
                        {
                            "Load a saved Monitor-mode target preset by name.",
                        }),

            // ── Application ──
            new CliFlag("--airgap",      System.Array.Empty<string>(), CliArity.None, CliCategory.Application,
                        "", new[]
                        {
                            "Suppress external enrichment, the update check",
                            "and Update Now (Cymru ASN, ip-api.com, Whois,",
                            "updates.vendor.example) for this session only.",
                            "Saved settings are not modified.",
                        }),
            new CliFlag("--new-window",  System.Array.Empty<string>(), CliArity.None, CliCategory.Application,
                        "", new[]
                        {
                            "Always start a separate instance instead of handing the",
                            "command to an already-running TelvoMex window.",
                        }),

            // ── Launch modes (the §2.4 exemptions) + one legacy debug flag ──
            new CliFlag("--selftest",          System.Array.Empty<string>(), CliArity.None,        CliCategory.LaunchModes,
                        "", new[]
                        {
                            "Run the headless self-test suite and exit.",
                            "Exit code 0 = all passed, non-zero = failures.",
                            "JSON report auto-saved to a default location",
                            "(use --logFolder to override the destination).",
                        }),
            new CliFlag("--check-updates-now", System.Array.Empty<string>(), CliArity.None,       CliCategory.LaunchModes,
                        "", new[]
                        {
                            "Force a one-shot update check against",
                            "updates.vendor.example and exit. Bypasses the",
                            "automatic-cadence gate; honors Settings → Updates and",
                            "Airgap mode. Exit 0 on round-trip, 1 on transport.",
                        }),
            new CliFlag("--iperf-server",      System.Array.Empty<string>(), CliArity.LegacyValue, CliCategory.LaunchModes,
                        "<port>", new[]
                        {
                            "Run a headless iPerf3 server on <port>",
                            "(used by selftest cross-process tests).",
                        }),

            // ── Information ──
            new CliFlag("--help",    new[] { "-h", "-?", "/?" }, CliArity.None, CliCategory.Information, "", new[]
                        {
                            "Print this help and exit.",
                        }),
            new CliFlag("--version", System.Array.Empty<string>(),               CliArity.None, CliCategory.Information, "", new[]
                        {
                            "Print version + embedded-data freshness and exit.",
                        }),
            new CliFlag("--about",   System.Array.Empty<string>(),               CliArity.None, CliCategory.Information, "", new[]
                        {
                            "Print full product + license attribution and exit.",
                        }),

            // ── Diagnostic logging ──
            new CliFlag("--logFolder", new[] { "--logfolder", "--log-folder" }, CliArity.LegacyValue, CliCategory.DiagnosticLogging,
                        "<path>", new[]
                        {
                            "Write a timestamped TelvoMex_*.log to <path>.",
                            "Implies --verbose. Folder is auto-created.",
                            "Every CLI argument is echoed into the log header —",
                            "attach this file to a support ticket or UAT report.",
                        }),
            new CliFlag("--verbose", new[] { "-v" }, CliArity.None, CliCategory.DiagnosticLogging, "", new[]
                        {
                            "Emit verbose diagnostic output to stdout.",
                        }),

            // ── Reserved (CLI-D2 / CLI-D3 — recognise, never honour) ──
            new CliFlag("--headless", System.Array.Empty<string>(), CliArity.None,        CliCategory.Reserved, "", System.Array.Empty<string>()),
            new CliFlag("--target",   System.Array.Empty<string>(), CliArity.RequiredValue, CliCategory.Reserved, "<host>", System.Array.Empty<string>()),
            new CliFlag("--duration", System.Array.Empty<string>(), CliArity.RequiredValue, CliCategory.Reserved, "<seconds>", System.Array.Empty<string>()),
            new CliFlag("--csv",      System.Array.Empty<string>(), CliArity.RequiredValue, CliCategory.Reserved, "<path>", System.Array.Empty<string>()),
            new CliFlag("--xml",      System.Array.Empty<string>(), CliArity.RequiredValue, CliCategory.Reserved, "<path>", System.Array.Empty<string>()),
            new CliFlag("--json",     System.Array.Empty<string>(), CliArity.None,        CliCategory.Reserved, "", System.Array.Empty<string>()),
        };

        // Built once. The flag set is fixed on the wire (§2.3 — off-limits), so
        // there is nothing to invalidate. Ordinal because §2.1 fixes the token
        // comparison as ordinal, case-sensitive.
        private static readonly Dictionary<string, CliFlag> ByName = BuildIndex();

        private static Dictionary<string, CliFlag> BuildIndex()
        {
            // Add throws on a repeated key, so any name reused as a primary or alias, even across
            // two rows, fails the type initialiser and every later use of CliFlagTable.
            var index = new Dictionary<string, CliFlag>(System.StringComparer.Ordinal);
            foreach (CliFlag flag in All)
            {
                // Aliases are indexed to the same row as the primary, so "-h", "-?" and "/?" all
                // resolve to the --help entry.
                foreach (string name in flag.AllNames)
                    index.Add(name, flag);
            }
            return index;
        }

        /// <summary>
        /// Resolves a token against the contract. Ordinal, case-sensitive —
        /// CLI-Q-2 / §2.1: "-M" is not "--monitor", and there is no prefix and no
        /// abbreviation, so "--mon" fails here and reaches the caller as unknown.
        /// </summary>
        public static bool TryResolve(string token, out CliFlag flag)
        {
            // Reserved rows resolve here like any other, so a true result only means the token is
            // known, not that it is acted on; a null token throws from the dictionary.
            return ByName.TryGetValue(token, out flag);
        }

        /// <summary>Every token that presents some flag — primaries and aliases.</summary>
        public static IEnumerable<string> AllNames => All.SelectMany(f => f.AllNames);

        /// <summary>Flags in one §3 grouping, in contract order.</summary>
        public static IEnumerable<CliFlag> InCategory(CliCategory category) =>
            All.Where(f => f.Category == category);
    }
}
