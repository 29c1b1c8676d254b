using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;

namespace TelvoMex.Core.Tools;

/// <summary>
/// Every interface-name family, and the pure functions derived from them. See
/// <see cref="InterfaceNameFamily"/> for why this is data.
/// </summary>
public static class InterfaceNameCatalog {
    /// <summary>
    /// The bare slot/port family ("1/1/24" style). It has no fixed prefix, so it cannot be a Form;
    /// it is matched by shape through <see cref="AnchoredSlotPort"/>.
    /// </summary>
    private static readonly InterfaceNameFamily AosCxSlotPort = new() {
        Platform = "Aruba AOS-CX (bare slot/port, last token on the line)",
        Kind = InterfaceKind.Physical,
        Forms = [],
        Samples = ["1/1/1", "1/1/24"],
    };

    /// <summary>
    /// Every family this catalog knows. Platform coverage is "add a row here" — there is no
    /// second place a platform is wired in.
    /// </summary>
    public static IReadOnlyList<InterfaceNameFamily> Families { get; } = [
        Row("Cisco IOS / IOS-XE / IOS-XR", InterfaceKind.Physical,
            ["Gi", "GigabitEthernet"], ["Gi1/0/1", "GigabitEthernet1/0/1", "GigabitEthernet0/0/0/0", "Gi0/1.100"]),
        // 2.5GbE mGig ports on Catalyst 9000-class switches.
        Row("Cisco IOS-XE (Catalyst 9000 mGig)", InterfaceKind.Physical,
            ["Tw", "TwoGigabitEthernet"], ["Tw1/0/1", "TwoGigabitEthernet1/0/1"]),
        // 5GbE mGig ports on Catalyst 9000-class switches.
        Row("Cisco IOS-XE (Catalyst 9000 mGig)", InterfaceKind.Physical,
            ["Fi", "FiveGigabitEthernet"], ["Fi1/0/36", "FiveGigabitEthernet1/0/36"]),
        Row("Cisco IOS / IOS-XE / IOS-XR", InterfaceKind.Physical,
            ["Te", "TenGigabitEthernet", "TenGigE"], ["Te1/1/1", "TenGigabitEthernet1/1/1", "TenGigE0/0/0/0"]),
        // 25GbE.
        Row("Cisco IOS-XE", InterfaceKind.Physical,
            ["Twe", "TwentyFiveGigE", "TwentyFiveGigabitEthernet"], ["Twe1/0/1", "TwentyFiveGigE1/0/1", "TwentyFiveGigabitEthernet1/0/1"]),
        // 40GbE.
        Row("Cisco IOS-XE / IOS-XR", InterfaceKind.Physical,
            ["Fo", "FortyGigabitEthernet", "FortyGigE"], ["Fo1/1/1", "FortyGigabitEthernet1/1/1", "FortyGigE0/0/0/0"]),
        // 100GbE.
        Row("Cisco IOS-XE / IOS-XR", InterfaceKind.Physical,
            ["Hu", "HundredGigE", "HundredGigabitEthernet"],
            ["Hu1/0/1", "HundredGigE0/0/0/0", "HundredGigabitEthernet1/0/1"]),
        // 400GbE.
        Row("Cisco IOS-XE / IOS-XR", InterfaceKind.Physical,
            ["Fou", "FourHundredGigE"], ["Fou1/0/1", "FourHundredGigE0/0/0/0"]),
        // App-hosting ports on Catalyst 9000-class devices, distinct from GigabitEthernet.
        Row("Cisco IOS-XE (Catalyst 9000 app-hosting)", InterfaceKind.Physical,
            ["Ap", "AppGigabitEthernet"], ["Ap1/0/1", "AppGigabitEthernet1/0/1"]),
        Row("Cisco IOS", InterfaceKind.Physical,
            ["Fa", "FastEthernet"], ["Fa0/1", "FastEthernet0/1"]),
        // Serial interfaces, including colon sub-interfaces (Serial0/0/0:1).
        Row("Cisco IOS", InterfaceKind.Physical,
            ["Se", "Serial"], ["Se0/0/0", "Serial0/0/0:1"]),
        Row("Cisco NX-OS / Arista EOS / Linux", InterfaceKind.Physical,
            ["Eth", "Ethernet", "Et"], ["Eth1/1", "Ethernet1/1", "Ethernet1", "Ethernet49/1", "Et49/1", "eth0"]),
        Row("Cisco IOS / NX-OS / Arista EOS", InterfaceKind.PortChannel,
            ["Po", "Port-channel"], ["Po1", "Port-channel1", "port-channel1", "Port-Channel10"]),
        Row("Cisco IOS-XR", InterfaceKind.PortChannel,
            ["BE", "Bundle-Ether"], ["Bundle-Ether1", "BE1"]),
        Row("Junos", InterfaceKind.PortChannel,
            ["ae"], ["ae0", "ae0.0"]),
        Row("Aruba AOS-CX", InterfaceKind.PortChannel,
            ["lag"], ["lag1", "lag10"]),
        // Matching is case-insensitive, so "vlan10" is covered by the "Vlan" form.
        Row("Cisco IOS / NX-OS / Arista EOS / Aruba AOS-CX / Junos", InterfaceKind.Vlan,
            ["Vlan", "Vl"], ["Vlan10", "Vl344", "vlan10", "Vlan 10"]),
        Row("Junos", InterfaceKind.Vlan,
            ["irb"], ["irb.100"]),
        // Junos physical ports: ge-/xe-/et- followed by fpc/pic/port.
        Row("Junos", InterfaceKind.Physical,
            ["ge-"], ["ge-0/0/1", "ge-0/0/1.0"]),
        Row("Junos", InterfaceKind.Physical,
            ["xe-"], ["xe-0/0/1", "xe-0/0/1.0", "xe-0/0/1:0"]),
        Row("Junos", InterfaceKind.Physical,
            ["et-"], ["et-0/0/0", "et-0/0/0.0"]),
        Row("Cisco / Arista EOS / Junos", InterfaceKind.Loopback,
            ["Lo", "Loopback"], ["Lo0", "Loopback0", "lo0.0"]),
        Row("Cisco IOS / IOS-XE / Arista EOS", InterfaceKind.Tunnel,
            ["Tu", "Tunnel"], ["Tu1", "Tunnel1"]),
        Row("Cisco IOS-XR", InterfaceKind.Tunnel,
            ["tunnel-te"], ["tunnel-te10"]), // MPLS tunnels
        Row("Cisco IOS-XR", InterfaceKind.Tunnel,
            ["tunnel-ip"], ["tunnel-ip1"]), // IP/GRE tunnels
        Row("Cisco NX-OS", InterfaceKind.Management,
            ["mgmt"], ["mgmt0"]),
        Row("Cisco IOS-XR", InterfaceKind.Management,
            ["MgmtEth"], ["MgmtEth0/RP0/CPU0/0"]),
        Row("Arista EOS", InterfaceKind.Management,
            ["Management"], ["Management1"]),
        // Cisco NX-OS supervisor inband port, printed for gateway MACs.
        Row("Cisco NX-OS (supervisor inband, printed for gateway MACs)", InterfaceKind.Management,
            ["sup-eth"], ["sup-eth1"]),
        Row("Cisco NX-OS", InterfaceKind.Overlay,
            ["nve"], ["nve1"]),
        Row("Arista EOS / Aruba AOS-CX", InterfaceKind.Overlay,
            ["Vxlan"], ["Vxlan1", "vxlan1"]),
        Row("Cisco IOS / IOS-XE / NX-OS / IOS-XR / Arista EOS", InterfaceKind.Discard,
            ["Null"], ["Null0"]),

        // The bare slot/port form has no fixed prefix, so it cannot be a Form.
        AosCxSlotPort,

        // ── Designation rows: the neighbour is a whole named thing, not a port with a number ──

        Designation("Cisco NX-OS (primary entry learned over the vPC peer link)",
            InterfaceKind.Logical, "vPC Peer-Link"),
        Designation("Cisco Catalyst (system MACs)", InterfaceKind.Logical, "CPU"),
        Designation("Cisco Catalyst (stack / system MACs)", InterfaceKind.Logical, "Switch"),
        Designation("Cisco Catalyst 6500 (MSFC MAC)", InterfaceKind.Logical, "Router"),
        Designation("Cisco Catalyst (mac address-table static … drop)", InterfaceKind.Discard, "Drop"),
        Designation("Junos (show route)", InterfaceKind.Discard, "Discard"),
        Designation("Junos (show route)", InterfaceKind.Discard, "Reject"),
        Designation("Aruba AOS-CX (show ip route)", InterfaceKind.Discard, "blackhole")];

    // ---- Derived vocabulary ---------------------------------------------------------------------

    /// <summary>
    /// The names that denote a logical port designation rather than a numbered interface:
    /// every <c>TakesNumber = false</c> family's forms.
    /// </summary>
    public static IReadOnlyList<string> LogicalPortDesignations { get; } =
        Families.Where(f => !f.TakesNumber).SelectMany(f => f.Forms).ToList();

    // ---- BuildPattern ---------------------------------------------------------------------------

    /// <summary>
    /// Numbered forms for <see cref="BuildPattern"/>: every <c>TakesNumber = true</c> family's
    /// forms, longest first — the alternation must put <c>GigabitEthernet</c> before the
    /// <c>Gi</c> it shares a prefix with, or the longer name is unreachable.
    /// </summary>
    private static readonly IReadOnlyList<(string Form, InterfaceNameFamily Family)> NumberedForms =
        Families.Where(f => f.TakesNumber)
                .SelectMany(f => f.Forms.Select(form => (form, f)))
                .OrderByDescending(x => x.form.Length)
                .ThenBy(x => x.form, StringComparer.Ordinal)
                .ToList();

    /// <summary>
    /// The shape every numbered family's number must have — <c>1/0/1</c>, <c>36/1</c>,
    /// <c>0/0/1:0</c>, <c>0/1.100</c>, <c>.100</c>. Anchored, so the whole tail must match.
    /// </summary>
    private static readonly Regex AnchoredNumberTail = new(
        @"^(?:\d+(?:/[A-Za-z]*\d+)*(?::\d+)?(?:\.\d+)?|\.\d+)$", default, TimeSpan.FromSeconds(2));

    /// <summary>
    /// A whole token that is a bare slot/port name (<c>1/1/1</c>, <c>1/1/24</c>), optionally
    /// with a dotted sub-interface.
    /// </summary>
    private static readonly Regex AnchoredSlotPort = new(
        @"^\d+(?:/\d+){1,3}(?:\.\d+)?$", default, TimeSpan.FromSeconds(2));

    /// <summary>
    /// A capture may not begin right after a letter, digit, underscore, dot, colon or hyphen,
    /// nor end right before a letter, digit, underscore, dot or hyphen.
    /// </summary>
    private const string LeftBoundary = @"(?<![A-Za-z0-9_.:\-])";
    /// <summary>
    /// Unlike the left boundary, a colon may follow a capture, so "Gi1/0/1: up" still matches. The
    /// boundary also stops the tail from matching only part of a number, because a shorter match
    /// would leave a digit, dot or hyphen right after it. A name directly followed by a full stop
    /// therefore does not match.
    /// </summary>
    private const string RightBoundary = @"(?![A-Za-z0-9_.\-])";

    /// <summary>
    /// Length at or above which a form may be separated from its number by spaces or tabs
    /// (<c>Vlan 10</c>); shorter forms must be followed by the number directly.
    /// </summary>
    public const int SpacedFormMinimumLength = 4;

    /// <summary>
    /// The numbers an instance of a form takes: slot/port <c>Gi1/0/1</c>, colon sub-port
    /// <c>Serial0/0/0:1</c>, dotted sub-interface <c>Gi0/1.100</c>, or a bare sub-interface
    /// <c>irb.100</c>. Appended to a form rather than written into it.
    /// </summary>
    private const string NumberTail = @"(?:\d+(?:/[A-Za-z]*\d+)*(?::\d+)?(?:\.\d+)?|\.\d+)";

    /// <summary>
    /// A case-insensitive pattern that captures an interface name in a line: a numbered form
    /// followed by its number (long forms may have spaces or tabs between), or a number-less
    /// designation (<c>vPC Peer-Link</c>, <c>CPU</c>), matched case-sensitively and only at the
    /// end of the line so prose cannot fire one.
    /// </summary>
    public static System.Text.RegularExpressions.Regex BuildPattern(TimeSpan timeout) {
        // Forms of four or more characters may have spaces or tabs before their number, so "Vlan
        // 10" is captured. NumberedForms is already longest first, and Where keeps that order.
        var tailForms = NumberedForms
            .Where(x => x.Form.Length >= SpacedFormMinimumLength)
            .Select(x => Regex.Escape(x.Form))
            .ToList();
        // Forms shorter than four characters must touch their number. A two- or three-letter word
        // followed by a spaced number, such as "Po 1", is not captured.
        var shortForms = NumberedForms
            .Where(x => x.Form.Length < SpacedFormMinimumLength)
            .Select(x => Regex.Escape(x.Form))
            .ToList();
        // Longest first, so that if one designation ever begins another, the longer one still wins
        // the alternation.
        var standalone = LogicalPortDesignations
            .OrderByDescending(d => d.Length)
            .Select(Regex.Escape)
            .ToList();

        var kinds = new List<string>();
        // Every long form is at least as long as every short one. Putting the long group first
        // keeps the whole alternation longest first, so "TwentyFiveGigE" is tried before "Twe" and
        // "Tw".
        if (tailForms.Count > 0) kinds.Add("(?:" + string.Join("|", tailForms) + @")[ \t]*");
        if (shortForms.Count > 0) kinds.Add("(?:" + string.Join("|", shortForms) + ")");
        var alternatives = new List<string>();
        // Both groups share one number shape, the same one TryCanonicalise checks with
        // AnchoredNumberTail.
        if (kinds.Count > 0) alternatives.Add("(?:" + string.Join("|", kinds) + ")" + NumberTail);
        // Designations switch case-insensitivity off, so "cpu" does not match. They must be
        // followed only by spaces, tabs or a CR and then the end. Without Multiline, $ means the
        // end of the input or a final newline, so the pattern expects one line at a time.
        if (standalone.Count > 0) alternatives.Add("(?-i:" + string.Join("|", standalone) + @")(?=[ \t\r]*$)");
        // IgnoreCase covers every numbered form. The caller's timeout bounds each match.
        return new System.Text.RegularExpressions.Regex(LeftBoundary + "(" + string.Join("|", alternatives) + ")" + RightBoundary,
                                                        System.Text.RegularExpressions.RegexOptions.IgnoreCase,
                                                        timeout);
    }

    /// <summary>
    /// A pattern that captures a slot/port token (<c>1/1/24</c>) that is the last token on its
    /// line, optionally preceded by up to twenty-five letters or hyphens (<c>Gi1/0/1</c>). The
    /// token must start at the beginning of the line or after whitespace.
    /// </summary>
    public static Regex BuildTrailingSlotPortPattern(TimeSpan timeout) =>
        new(@"(?<=^|\s)((?:[A-Za-z][A-Za-z\-]{0,24})?\d+(?:/\d+){1,3}(?:\.\d+)?)\s*$", default, timeout);

    // ---- TryCanonicalise ------------------------------------------------------------------------

    /// <summary>
    /// Normalises a bare interface-name token to its canonical spelling and the family it belongs
    /// to, or returns <c>false</c> when the token is in no family's shape.
    /// </summary>
    public static bool TryCanonicalise(
            string? token,
            [NotNullWhen(true)] out InterfaceNameFamily? family,
            [NotNullWhen(true)] out string? canonical) {
        // Both outs are cleared first, so every false return leaves them null.
        family = null;
        canonical = null;
        if (string.IsNullOrWhiteSpace(token)) return false;
        // Only surrounding whitespace is removed. Spaces inside the token are handled per form
        // below.
        var name = token!.Trim();

        // First hit wins, longest form first. A shorter form that also starts the token usually
        // leaves a non-number tail: "Eth1/1" under "Et" leaves "h1/1", which fails the shape
        // check.
        foreach (var (form, f) in NumberedForms) {
            // Strictly longer than the form itself, and the form must begin the token:
            // a bare "Te" or "Vlan" is a word, not an interface with an omitted number.
            if (name.Length <= form.Length
                || !name.StartsWith(form, StringComparison.OrdinalIgnoreCase))
                continue;
            // The tail keeps the token's own spelling. Only the form part is replaced by the
            // canonical spelling.
            var tail = name[form.Length..];
            // Long forms may be separated from their number by spaces or tabs; strip them —
            // the number must still match the number shape.
            if (form.Length >= SpacedFormMinimumLength)
                tail = tail.TrimStart(' ', '\t');
            // This also rejects words that merely start like a form: "Giant5" leaves "ant5".
            if (!AnchoredNumberTail.IsMatch(tail)) continue;
            family = f;
            // The form is replaced by the family's first form. "gigabitethernet1/0/1" becomes
            // "Gi1/0/1", "TenGigE0/0/0/0" becomes "Te0/0/0/0", and "Vlan 10" becomes "Vlan10".
            canonical = f.Canonical + tail;
            return true;
        }

        // Designations are tried only after no numbered form fits, and only by an exact,
        // case-sensitive match of the whole token.
        foreach (var f in Families.Where(f => !f.TakesNumber)) {
            // Designations match only exactly, case included.
            if (f.Forms.Contains(name, StringComparer.Ordinal)) {
                family = f;
                // A designation is its own canonical name.
                canonical = name;
                return true;
            }
        }

        // The bare slot/port shape is the last resort. This family has no forms, so its Canonical
        // is null and the token itself is returned.
        if (AnchoredSlotPort.IsMatch(name)) {
            family = AosCxSlotPort;
            canonical = name;
            return true;
        }
        return false;
    }

    // ---- Row helpers: keep the table readable without losing any information --------------------

    private static InterfaceNameFamily Row(string platform, InterfaceKind kind,
                                           string[] forms, string[] samples) => new() {
        Platform = platform,
        Kind = kind,
        Forms = forms,
        Samples = samples,
    };

    /// <summary>
    /// A designation has exactly one form, which is also its only sample, and takes no number.
    /// </summary>
    private static InterfaceNameFamily Designation(string platform, InterfaceKind kind,
                                                   string text) => new() {
        Platform = platform,
        Kind = kind,
        Forms = [text],
        Samples = [text],
        TakesNumber = false,
    };
}
