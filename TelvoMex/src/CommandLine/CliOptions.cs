using System.Collections.Generic;
using TelvoMex.UI.Modes;

namespace TelvoMex.App.CommandLine
{
    // ─────────────────────────────────────────────────────────────────────────────
    // CliOptions — the contract the parser hands to Program.cs
    //
    // Extracted from Program.cs (A9). Same shape, same members: every mode
    // initializer in CliArgumentParser.cs and dispatch in Program.cs reads
    // exactly what this exposes. No behaviour change — only the metadata
    // lookup at the bottom of CliArgumentParser now walks VersionText's
    // shared table instead of repeating its own.
    // ─────────────────────────────────────────────────────────────────────────────
    internal sealed class CliOptions
    {
        /// <summary>
        /// Only these four are read by IsTerminalCommand; ShowHelp, ShowVersion and ShowAbout are
        /// three of them.
        /// </summary>
        public bool ShowHelp          { get; set; }
        public bool ShowVersion       { get; set; }
        public bool ShowAbout         { get; set; }
        public bool SelfTest          { get; set; }
        // One-shot update check (UpdateService.CheckNowAsync) — runs, prints the
        // result to stdout, exits 0/1. Never opens a window.
        public bool CheckUpdatesNow   { get; set; }
        /// <summary>
        /// IPerfServerPort is read together with IPerfServer; 5201 is the value left when no port
        /// was parsed.
        /// </summary>
        public bool IPerfServer       { get; set; }
        public int  IPerfServerPort   { get; set; } = 5201;

        public string? LogFolder      { get; set; }
        public bool   Verbose         { get; set; }

        // CLI-D1 — a token was recognised (it is a TelvoMex flag) but its value
        // was absent, empty, negative, or otherwise malformed. Exiting 1 before
        // Avalonia starts is the whole point: §2.4 forbids starting the GUI so
        // the user can correct the command.
        public string? UsageError { get; set; }

        // CLI-D4 — the first token was not any TelvoMex flag (not even close —
        // no Levenshtein, no substring guess). Forwarded to the platform
        // association path unchanged, so an OS-issued --open-file / --activate
        // or a custom known-protocol argument still reaches the single-instance
        // layer exactly as before. Distinct from UsageError because that one is
        // "you were talking about us, but wrong" and this one is "OS talking".
        public string? UnknownFlag    { get; set; }

        /// <summary>
        /// True for either kind, so callers that must tell a malformed TelvoMex flag from an
        /// OS-issued token have to read the two properties themselves.
        /// </summary>
        public bool HasUsageError => UsageError != null || UnknownFlag != null;

        // Mode selection — null when no mode flag was passed. The Program.cs
        // startup chain falls through the legacy boolean chain (MonitorTargets,
        // ImportPath, ...) until these are populated by the user. Phase E1.
        public AppMode? RequestedMode { get; set; }

        // Per-mode targets captured by the parser. Each is null when the
        // corresponding flag wasn't passed.
        public string? IPerfHost      { get; set; }
        /// <summary>
        /// Each non-null host or value here makes both HasGuiIntent and EffectiveMode true for its
        /// mode, with no check of the value's content.
        /// </summary>
        public string? SnmpHost       { get; set; }
        public bool    Multicast      { get; set; }
        /// <summary>
        /// Multicast can be true while MulticastGroup stays null, because the group value is
        /// optional.
        /// </summary>
        public string? MulticastGroup { get; set; }   // null → MulticastMode.DefaultGroup
        public bool    L2             { get; set; }
        public string? OuiMac         { get; set; }
        public string? SubnetCidr     { get; set; }

        // ── B6: shared parameter overrides ───────────────────────────────
        // Each is null when its flag wasn't passed; Program.cs folds non-null
        // values into effective settings before applying any '-m' / '-i'
        // startup target.
        public string?  ProbeMode        { get; set; }   // "icmp" | "udp" | "tcp"
        /// <summary>
        /// Null means the flag was absent, so a zero here is a value that was passed, not a
        /// default.
        /// </summary>
        public int?     Port             { get; set; }
        public string?  Dscp             { get; set; }   // "default" | "ef" | "af41" | "af31" (or numbers)
        /// <summary>
        /// This holds the value as parsed; snapping it to the active mode's range happens
        /// elsewhere.
        /// </summary>
        public double?  IntervalSeconds  { get; set; }
        public string?  MaxPaths         { get; set; }   // "1|2|4|8|16|all"

        // ── B7: actionability flags ──────────────────────────────────────
        public bool     NoStart          { get; set; }   // add targets but don't start probing
        /// <summary>
        /// Session-only: these three switches are absent from HasGuiIntent, so --no-start, --airgap
        /// or --new-window alone do not count as GUI intent.
        /// </summary>
        public bool     Airgap           { get; set; }   // session-only airgap
        public bool     NewWindow        { get; set; }   // bypass single-instance handoff

        // ── B5 / F5: bulk + saved-session sources ────────────────────────
        // Applied AFTER CliArgumentParser returns, so they precede any
        // -m/-i startup-target parent path.
        public string?  ImportPath       { get; set; }
        /// <summary>
        /// Either of these alone is enough to make EffectiveMode land on Monitor.
        /// </summary>
        public string?  PresetName       { get; set; }

        /// <summary>
        /// Get-only lists that start empty and are never null, so callers add to them and test
        /// Count rather than checking for null.
        /// </summary>
        public List<string> TraceTargets   { get; } = new();
        public List<string> MonitorTargets { get; } = new();

        // True when the operator passed any flag that asks the GUI to start
        // some work or open a specific view. Drives the second-instance
        // handoff path.
        public bool IsTerminalCommand => ShowHelp || ShowVersion || ShowAbout || SelfTest || CheckUpdatesNow || IPerfServer;

        /// <summary>
        /// Any probe modifier counts as intent even when no target or mode was given, so "--port
        /// 53" alone is true here.
        /// </summary>
        public bool HasGuiIntent =>
            TraceTargets.Count > 0 || MonitorTargets.Count > 0
            || RequestedMode.HasValue
            || IPerfHost != null || SnmpHost != null || OuiMac != null || SubnetCidr != null
            || Multicast || L2
            || ImportPath != null || PresetName != null
            || ProbeMode != null || Port.HasValue || Dscp != null || IntervalSeconds.HasValue || MaxPaths != null;

        // The single mode the dispatcher should land on after seeding tabs.
        // First matching meaningful flag wins; falls back to Trace if no
        // mode-targeted flag was passed (the historical default).
        public AppMode EffectiveMode
        {
            get
            {
                // An explicit --mode beats every target flag, so "--mode snmp --iperf h" lands on
                // Snmp.
                if (RequestedMode.HasValue) return RequestedMode.Value;
                // The order of these checks is the tie-break when several target flags are passed:
                // iPerf, then SNMP, OUI, Multicast and L2 before Monitor.
                if (IPerfHost   != null) return AppMode.IPerf;
                if (SnmpHost    != null) return AppMode.Snmp;
                if (OuiMac      != null) return AppMode.OuiLookup;
                if (Multicast)           return AppMode.Multicast;
                if (L2)                  return AppMode.L2Inspector;
                if (MonitorTargets.Count > 0 || ImportPath != null || PresetName != null) return AppMode.Monitor;
                // SubnetCidr and TraceTargets never pick a mode here, so a lone --subnet also
                // falls through to Trace unless RequestedMode is set.
                return AppMode.Trace;
            }
        }
    }
}
