using TelvoMex.Core.Tools;

namespace TelvoMex.UI.ViewModels;

/// <summary>
/// One row of the OUI Lookup page: a registry block, with the MAC that was looked up in it when
/// the search was by address.
/// </summary>
/// <param name="Mac">The MAC (XX:XX:XX:XX:XX:XX) or prefix that was searched; null for a vendor-name search.</param>
/// <param name="Prefix">The block, as XX:XX:XX(:X…).</param>
/// <param name="Vendor">The organisation the IEEE registered the block to.</param>
/// <param name="BlockType">MA-L, MA-M, MA-S or IAB.</param>
/// <param name="BlockSize">How many addresses the block holds, in words.</param>
/// <param name="AddressType">For a MAC: globally unique, locally administered, multicast or broadcast.</param>
public sealed record OuiResultRow(string? Mac, string Prefix, string Vendor, string BlockType, string BlockSize, string? AddressType)
{
    /// <summary>A row for a registry entry.</summary>
    public static OuiResultRow From(OuiEntry entry, string? mac = null, string? addressType = null) =>
        new(mac, entry.FormattedPrefix, entry.VendorName, entry.BlockType, entry.BlockSize, addressType);
}
