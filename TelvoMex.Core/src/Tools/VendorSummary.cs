namespace TelvoMex.Core.Tools;

/// <summary>
/// One vendor's share of the OUI registry, as <see cref="OuiDatabase.GetVendorSummaries"/> groups it.
/// </summary>
public sealed record VendorSummary
{
    /// <summary>Vendor/Organization name, as the group's first entry spells it.</summary>
    public required string VendorName { get; init; }

    /// <summary>How many registry blocks the vendor holds.</summary>
    public int BlockCount { get; init; }

    /// <summary>The registry block type code of the group's first entry.</summary>
    public required string BlockType { get; init; }

    /// <summary>Every block prefix, formatted XX:XX:XX.</summary>
    public required IReadOnlyList<string> Prefixes { get; init; }
}
