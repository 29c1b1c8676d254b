using TelvoMex.Core.Privacy;

namespace TelvoMex.Platform.Abstractions;

/// <summary>
/// The result of one Wi-Fi read: whether there is a connection and, if the network name is
/// missing, why.
///
/// <para><b>Connected</b> always carries a <see cref="WifiInfo"/>. When that connection has no
/// name, <see cref="Detail"/> says why the name was not read.</para>
/// </summary>
public sealed record WifiStateSnapshot
{
    /// <summary>
    /// Private, so every snapshot comes from a factory that keeps state, link and sentence
    /// consistent.
    /// </summary>
    private WifiStateSnapshot(WifiState state, WifiInfo? connection, string detail,
        LocationConsentState? nameNotReadBecause = null)
    {
        State = state;
        Connection = connection;
        Detail = detail;
        NameNotReadBecause = nameNotReadBecause;
    }

    /// <summary>Whether there is a connection at all.</summary>
    public WifiState State { get; }

    /// <summary>The connection, present only for <see cref="WifiState.Connected"/>.</summary>
    public WifiInfo? Connection { get; }

    /// <summary>
    /// A sentence saying what was (or wasn't) learned. Required for
    /// <see cref="WifiState.NotConnected"/> and <see cref="WifiState.Unavailable"/>; for
    /// <see cref="WifiState.Connected"/> it is empty or explains why the name is missing.
    /// </summary>
    public string Detail { get; }

    /// <summary>The connected network's name; empty when not connected or not read.</summary>
    public string Ssid => Connection?.Ssid ?? string.Empty;

    /// <summary>The link's signal quality, 0–100; 0 when not connected.</summary>
    public int SignalPercent => Connection?.SignalPercent ?? 0;

    /// <summary>The link's channel number; 0 when not connected or not reported.</summary>
    public int Channel => Connection?.Channel ?? 0;

    /// <summary>True only when a link to a network exists.</summary>
    public bool IsConnected => State == WifiState.Connected;

    /// <summary>
    /// The location consent state that kept the network name from being read; null when the
    /// name was not withheld for that reason.
    /// </summary>
    public LocationConsentState? NameNotReadBecause { get; }

    /// <summary>
    /// A connected link whose name was not read because of the given location consent state,
    /// described with <see cref="LocationConsentCopy.NotReadSentence"/>.
    /// </summary>
    public static WifiStateSnapshot ConnectedNameNotRead(LocationConsentState consent) =>
        new(WifiState.Connected,
            new WifiInfo(Ssid: string.Empty, Bssid: string.Empty, Channel: 0, SignalStrengthDbm: 0,
                         PhyType: string.Empty),
            LocationConsentCopy.NotReadSentence(consent),
            consent);

    /// <summary>
    /// A link without an SSID must give a reason. The reason is trimmed first, so a whitespace-only
    /// reason counts as none and throws.
    /// </summary>
    public static WifiStateSnapshot Connected(WifiInfo connection, string unread = "")
    {
        ArgumentNullException.ThrowIfNull(connection);
        unread = unread.Trim();
        if (connection.Ssid.Length == 0 && unread.Length == 0)
            throw new ArgumentException(
                "a connected link with no SSID must say why the name is missing",
                nameof(unread));
        // NameNotReadBecause stays null here; only ConnectedNameNotRead sets it.
        return new WifiStateSnapshot(WifiState.Connected, connection, unread);
    }

    /// <summary>
    /// The reason must be non-blank and is stored trimmed.
    /// </summary>
    public static WifiStateSnapshot NotConnected(string reason) =>
        new(WifiState.NotConnected, connection: null, RequireSentence(reason, nameof(reason)));

    /// <summary>
    /// The WLAN subsystem could not say either way whether there is a connection.
    /// </summary>
    public static WifiStateSnapshot Unavailable(string reason) =>
        new(WifiState.Unavailable, connection: null, RequireSentence(reason, nameof(reason)));

    /// <summary>
    /// Null or whitespace-only text throws. Otherwise the trimmed text is returned, so "  off "
    /// becomes "off".
    /// </summary>
    private static string RequireSentence(string text, string paramName)
    {
        text = (text ?? string.Empty).Trim();
        if (text.Length == 0)
            throw new ArgumentException(
                "a verdict without a link needs the sentence that explains it",
                paramName);
        return text;
    }
}
