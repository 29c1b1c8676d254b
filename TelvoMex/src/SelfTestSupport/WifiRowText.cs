using TelvoMex.Platform.Abstractions;

namespace TelvoMex.App;

/// <summary>
/// One-line text of a connected Wi-Fi link for the self-test log. The network name and BSSID are
/// never part of it: the log may leave the machine, the link's radio facts may.
/// </summary>
internal static class WifiRowText
{
    /// <summary>Channel, band, signal, PHY, security and rates of <paramref name="link"/>; fields the platform left empty are left out.</summary>
    public static string Summary(WifiInfo? link)
    {
        if (link is null)
            return "no link details";

        var parts = new List<string> { $"Channel={link.Channel}" };
        if (link.Band.Length > 0) parts.Add($"Band={link.Band}");
        if (link.ChannelWidth.Length > 0) parts.Add($"Width={link.ChannelWidth}");
        parts.Add(link.SignalPercent > 0
            ? $"Signal={link.SignalStrengthDbm}dBm ({link.SignalPercent}%)"
            : $"Signal={link.SignalStrengthDbm}dBm");
        if (link.PhyType.Length > 0) parts.Add($"PHY={link.PhyType}");
        if (link.Authentication.Length > 0) parts.Add($"Auth={link.Authentication}");
        if (link.Cipher.Length > 0) parts.Add($"Cipher={link.Cipher}");
        if (link.RxRate > 0 || link.TxRate > 0) parts.Add($"Rate={link.RxRate}/{link.TxRate}Mbps");
        return string.Join(", ", parts);
    }
}
