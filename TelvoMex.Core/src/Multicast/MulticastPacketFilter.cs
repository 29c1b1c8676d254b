namespace TelvoMex.Core.Multicast;

/// <summary>
/// Filter predicate for multicast packets by group address, source address and destination port.
/// </summary>
public sealed record MulticastPacketFilter(
    string? Group,
    string? Source,
    int? Port)
{
    /// <summary>Empty filter that matches everything.</summary>
    public static readonly MulticastPacketFilter None = new(null, null, null);

    /// <summary>True when no filter criteria are set.</summary>
    public bool IsNone => Group == null && Source == null && Port == null;

    /// <summary>Check a packet against this filter. All non-null criteria must match.</summary>
    public bool Matches(MulticastPacket packet)
    {
        // Each set criterion must match exactly: addresses use ordinal string equality, so they
        // must be formatted the same as the packet's. A null criterion is skipped.
        if (Group != null && packet.GroupAddress != Group) return false;
        if (Source != null && packet.SourceAddress != Source) return false;
        if (Port != null && packet.DestPort != Port) return false;
        return true;
    }
}
