using System.Collections.Generic;

namespace TelvoMex.Core.Discovery;

/// <summary>
/// A narrowing over decoded <see cref="L2Frame"/>s for Packet History: by frame family,
/// source MAC, destination MAC, VLAN and summary text.
///
/// <para>A VLAN criterion that could not be read as a VLAN id is kept in
/// <see cref="RejectedVlan"/>; such a filter <see cref="MatchesNothing"/>, so a criterion the
/// operator typed that can only ever return no frames says so rather than showing a
/// silently-unfiltered window.</para>
/// </summary>
public sealed record L2FrameFilter(
    string Family,
    string? SourceMac = null,
    string? DestMac = null,
    int? Vlan = null,
    string? Summary = null,
    string? RejectedVlan = null)
{
    /// <summary>
    /// Nothing typed and the family gate open — <see cref="Matches"/> accepts everything.
    /// </summary>
    public static readonly L2FrameFilter None = new("All");

    /// <summary>
    /// True when no criterion narrows anything: the "All" family, no text criteria, no VLAN
    /// and no rejected VLAN text.
    /// </summary>
    public bool IsNone =>
        Family == "All"
        && IsBlank(SourceMac)
        && IsBlank(DestMac)
        && Vlan is null
        && IsBlank(Summary)
        && IsBlank(RejectedVlan);

    /// <summary>
    /// Set when the typed VLAN criterion was not a VLAN id, so <see cref="Matches"/> rejects
    /// every frame.
    /// </summary>
    public bool MatchesNothing => !IsBlank(RejectedVlan);

    /// <summary>
    /// Whitespace-only text counts as absent, so typing only spaces in a box does not narrow
    /// anything.
    /// </summary>
    private static bool IsBlank(string? value) => string.IsNullOrWhiteSpace(value);

    /// <summary>
    /// Whether this one frame passes. An absent criterion imposes nothing; the text
    /// criteria are case-insensitive substring matches, and the VLAN must be equal.
    /// </summary>
    /// <exception cref="ArgumentNullException"/>
    public bool Matches(L2Frame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);

        // This is checked before any other criterion, so a rejected VLAN overrides the family and
        // text criteria and every frame fails.
        if (MatchesNothing)
        {
            return false;
        }

        // The criteria are joined with &&, so a frame passes only when all of them agree. A null
        // Vlan imposes nothing; a set Vlan needs frame.VlanId to be exactly equal.
        return L2FrameFamilies.Matches(Family, frame.FrameType)
            && Contains(frame.SourceMac, SourceMac)
            && Contains(frame.DestMac, DestMac)
            && (Vlan is not int vlan || frame.VlanId == vlan)
            && Contains(frame.Summary, Summary);
    }

    /// <summary>
    /// The operator-facing summary of the criteria: family first, then each criterion the
    /// operator actually typed.
    /// </summary>
    public string Label
    {
        get
        {
            // The family always comes first, even "All". For example: "All, src aa:bb, vlan 10,
            // summary arp".
            var parts = new List<string> { Family };
            if (!IsBlank(SourceMac))
            {
                // The label is trimmed the same way Contains trims its needle, so the label shows
                // the text that is actually matched.
                parts.Add($"src {SourceMac!.Trim()}");
            }
            if (!IsBlank(DestMac))
            {
                parts.Add($"dst {DestMac!.Trim()}");
            }
            if (Vlan is not null)
            {
                parts.Add($"vlan {Vlan}");
            }
            // This part is separate from the Vlan part above, so a filter holding both shows both,
            // and the label says why nothing matches.
            if (!IsBlank(RejectedVlan))
            {
                parts.Add($"vlan '{RejectedVlan!.Trim()}' (not a VLAN id — nothing matches)");
            }
            if (!IsBlank(Summary))
            {
                parts.Add($"summary {Summary!.Trim()}");
            }
            // Parts are joined with ", ". With no criteria set, the label is just the family.
            return string.Join(", ", parts);
        }
    }

    /// <summary>
    /// One criterion's verdict: an absent criterion imposes nothing; a present one needs the
    /// value to contain the trimmed needle, compared ordinally ignoring case.
    /// </summary>
    private static bool Contains(string? value, string? needle) =>
        IsBlank(needle) || (value ?? "").Contains(needle!.Trim(), StringComparison.OrdinalIgnoreCase);
}
