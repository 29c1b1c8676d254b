namespace TelvoMex.Core.Tools;

/// <summary>
/// The vendor name a neighbour MAC points to — what is shown to an operator in place of the
/// hex string when there is nothing better.
/// </summary>
public static class MacVendorNaming {
    /// <summary>
    /// The one word for a MAC that cannot be named. It is <b>not localised</b>.
    /// </summary>
    public const string Unknown = "unknown";

    /// <summary>
    /// <paramref name="mac"/>'s vendor, or <see cref="Unknown"/> when there is nothing to name it
    /// by — and <b><c>""</c></b> when there is no MAC for this neighbour, or it is too short to
    /// hold an OUI.
    /// </summary>
    /// <param name="mac">The neighbour's MAC for this record, or <c>""</c> when there is none.</param>
    public static string Resolve(OuiDatabase? database, string mac) {
        // Eight characters is a colon-separated OUI such as "00:50:56". Anything shorter, or no
        // MAC at all, gives "" rather than Unknown.
        if (string.IsNullOrEmpty(mac) || mac.Length < 8) return "";

        // Curated names take precedence over the registry's.
        if (CuratedName(mac) is { } curated) return curated;

        // A null database, no entry or a blank vendor name all give Unknown.
        var entry = database?.Lookup(mac);
        return entry is not null && !string.IsNullOrWhiteSpace(entry.VendorName)
            ? entry.VendorName
            : Unknown;
    }

    /// <summary>
    /// Names for OUIs of common virtual machines and single-board computers, whose registry
    /// names say little to an operator. Any OUI outside this table yields <c>null</c>.
    /// </summary>
    private static string? CuratedName(string mac) {
        // Upper-cased so lowercase hex still matches. The curated prefixes are colon-separated, so
        // other MAC spellings fall through to the database.
        var oui = mac[..8].ToUpperInvariant();
        // The switched value is unused. The guards are tried in order and the first true one wins.
        return 0 switch {
            _ when oui.StartsWith("00:50:56") || oui.StartsWith("00:0C:29")
                || oui.StartsWith("00:15:5D") => "VMware/Hyper-V",
            _ when oui.StartsWith("08:00:27") => "VirtualBox",
            _ when oui.StartsWith("52:54:00") => "QEMU/KVM",
            _ when oui.StartsWith("F8:75:A4") || oui.StartsWith("DC:A6:32")
                || oui.StartsWith("B8:27:EB") => "Raspberry Pi",
            _ => null,
        };
    }
}
