namespace TelvoMex.Core.Discovery;

/// <summary>
/// The display filter offered by the capture window, mapping a user-chosen family name to the
/// frame types that family covers — shared rather than defined in place, for the same reason
/// <see cref="TelvoMex.Core.Services.L2FrameDetailFormatter"/> is.
/// </summary>
/// <remarks>
/// A filter naming a family is not the capture filter (that is derived from
/// <see cref="L2AdmissionTable"/> and stays there) and not protocol identity (that is
/// <see cref="L2ProtocolIdentity"/>); it is a third kind of naming that happens to mention them,
/// and so belongs beside them.
/// </remarks>
public static class L2FrameFamilies
{
    /// <summary>The family that matches every frame.</summary>
    public const string All = "All";

    public const string UnknownLabel = "Unknown";

    /// <summary>All consumers read THIS list rather than assuming a count or a position.</summary>
    public static IReadOnlyList<string> FilterOptions
    {
        // A new list is built on every read, so a caller cannot alter a shared list, and it always
        // reflects Families as it stands.
        get
        {
            // All is always at index 0, so each family's position here is its index in Families
            // plus one.
            var names = new List<string> { All };
            names.AddRange(Families.Select(f => f.Name));
            return names;
        }
    }

    /// <summary>
    /// True when the named family contains the frame type. An unrecognised family name matches
    /// nothing rather than being treated as <see cref="All"/>, so a stale preference value
    /// cannot silently widen what is shown.
    /// </summary>
    public static bool Matches(string familyName, L2FrameType type)
    {
        // The comparison is ordinal and case-sensitive, so "all" is an unrecognised name and
        // matches nothing. All is checked before Families, so a family named "All" would never be
        // consulted.
        if (familyName == All)
            return true;

        // Only the first family with the requested name is consulted. A frame type listed in no
        // family is visible only under All.
        foreach (var (name, types) in Families)
            if (name == familyName)
                return types.Contains(type);

        // This covers both an unknown family name and a known family that does not list the type.
        return false;
    }

    /// <summary>The single grouping of frame types into display families.</summary>
    public static readonly IReadOnlyList<(string Name, IReadOnlyList<L2FrameType> Types)> Families =
        new[]
        {
            ("CDP/LLDP", (IReadOnlyList<L2FrameType>)new[] { L2FrameType.CDP, L2FrameType.LLDP }),
            ("STP BPDUs", new[] { L2FrameType.STP, L2FrameType.PVST }),
            ("DTP/VTP/UDLD/PAgP", new[]
            {
                L2FrameType.DTP, L2FrameType.VTP, L2FrameType.UDLD, L2FrameType.PAgP,
            }),
            ("ARP/RARP/GARP", new[] { L2FrameType.ARP, L2FrameType.RARP, L2FrameType.GARP }),
            ("LACP", new[] { L2FrameType.LACP }),
            ("PAUSE/PFC", new[] { L2FrameType.PAUSE, L2FrameType.PFC }),
            ("CFM", new[] { L2FrameType.CFM }),
            ("Other/Unknown", new[] { L2FrameType.Other }),
        };
}
