namespace TelvoMex.Core.Privacy;

/// <summary>
/// The wording behind the Wi-Fi network name decision, in one place so the question dialog,
/// the sidebar's two buttons and the Settings hint cannot drift apart.
/// </summary>
public static class LocationConsentCopy
{
    /// <summary>Where the setting lives, from the top-level window menu.</summary>
    public const string SettingPath = "Settings ▸ General ▸ Privacy ▸ Wi-Fi network name";

    /// <summary>
    /// The dialog, sidebar and Settings strings are shown to the user as written here; a change to
    /// one should be checked against the others that describe the same choice.
    /// </summary>
    public const string DialogTitle = "Wi-Fi network name and Windows location";

    public const string DialogHeadline =
        "Read the name of the Wi-Fi network this computer is connected to?";

    /// <summary>
    /// This text describes Windows behaviour, not TelvoMex's, and is shown before any read is
    /// made.
    /// </summary>
    public const string DialogWhy =
        "Windows 11 counts reading a Wi-Fi network's name (SSID) and its " +
        "access point's hardware address (BSSID) as using your location, " +
        "because those two values can be looked up in public maps of wireless networks. " +
        "Windows lists every program that reads them under Settings ▸ Privacy & " +
        "security ▸ Location ▸ Recent activity, and may show the location icon in the " +
        "taskbar while it happens.";

    public const string DialogWhat =
        "TelvoMex reads them for one purpose: to show the network's name, signal, band, security " +
        "and link rate in the Wi-Fi section of the System Context sidebar. It does not ask Windows " +
        "where you are, it does not scan for nearby networks, and it sends none of this anywhere — " +
        "it stays on this computer, on your screen, and TelvoMex does not write the network's name " +
        "or address to its logs.";

    /// <summary>
    /// Interpolated from SettingPath so the path named here always matches the one used elsewhere.
    /// </summary>
    public const string DialogChoice =
        "If you allow it, Windows records the read against TelvoMex each time the sidebar " +
        "refreshes; if location access for desktop apps is turned off, Windows may ask you " +
        "itself once. If you do not, the sidebar shows that the adapter is connected without " +
        "the network's details, and TelvoMex makes no read Windows counts as location use. You can " +
        $"change this at any time in {SettingPath}.";

    public const string RememberLabel = "Remember my choice and don't ask again";

    public const string AllowButton = "Read the network name";
    public const string DeclineButton = "Don't read it";

    /// <summary>
    /// The sidebar button that asks the question again.
    /// </summary>
    public const string SidebarButton = "Read network name…";

    /// <summary>
    /// Shown for Undecided, when no answer exists yet.
    /// </summary>
    public const string SidebarAwaitingConsent =
        "Connected — network name not read: Windows counts reading it as location use, so TelvoMex asks first";
    /// <summary>
    /// Shown whenever the state is Declined, whether the decline is saved or held for this session.
    /// </summary>
    public const string SidebarDeclined =
        $"Connected — network name not read: you chose not to let TelvoMex read it ({SettingPath})";
    /// <summary>The question's dialog was closed without an answer this session.</summary>
    public const string SidebarNotNow =
        "Connected — network name not read: the question was closed without an answer; Read network name… asks again";
    /// <summary>
    /// The settings file could not be read, so TelvoMex cannot tell whether the user ever
    /// allowed the read.
    /// </summary>
    public const string SidebarUnconfirmed =
        $"Connected — network name not read: TelvoMex could not read its settings file to check your choice ({SettingPath})";

    /// <summary>
    /// Windows withheld the network's details because location access for desktop apps is off.
    /// </summary>
    public const string SidebarRefusedByWindows =
        "Connected — Windows refused to give TelvoMex the network's details: " +
        "location access for desktop apps is off (Windows Settings ▸ Privacy & security ▸ Location)";

    /// <summary>
    /// The setting row's caption.
    /// </summary>
    public const string SettingLabel = "Wi-Fi network name";

    /// <summary>
    /// Describes what Never read it does together with session allowances, matching
    /// SaveSettingsChoice, which ends a session allowance when Never read it is saved unchanged.
    /// </summary>
    public const string SettingHelp =
        "Windows 11 counts reading the name (SSID) and access point (BSSID) of the connected " +
        "Wi-Fi network as location use and lists the program that read them under Settings " +
        "▸ Privacy & security ▸ Location ▸ Recent activity. TelvoMex reads them only to show " +
        "them in the System Context sidebar, only with your permission, and sends them nowhere. " +
        "'Never read it' stops the question and every read TelvoMex would make on its own; " +
        "the sidebar's Read network name… button can still allow one for the rest of a session, " +
        "and saving 'Never read it' here ends that. This applies on Windows only: macOS withholds " +
        "the name from TelvoMex itself, because TelvoMex does not request Location permission there, " +
        "and on Linux NetworkManager reports it with no location classification.";

    /// <summary>
    /// Shown only while a session allowance overrides a saved choice other than Allow.
    /// </summary>
    public const string SettingSessionAllowed =
        "For this session you allowed TelvoMex to read it when the sidebar asked. Saving 'Never read it' here stops that now.";
    public const string SettingSessionDeclined =
        "For this session you chose not to let TelvoMex read it. The sidebar's Read network name… button asks again.";
    public const string SettingUnconfirmed =
        "TelvoMex could not read its settings file to check this choice, so it is not reading the network's name.";

    /// <summary>
    /// The save error is appended after the colon by the caller.
    /// </summary>
    public const string SettingSaveRefused =
        "Nothing was saved: the Wi-Fi network name choice could not be saved: ";
    public const string SettingSavedOthersNot = "The Wi-Fi network name choice was saved.";

    /// <summary>
    /// Shown when Record returns false: the answer holds for this session only.
    /// </summary>
    public const string AnswerNotSaved =
        "Your Wi-Fi network name choice could not be saved. It applies until TelvoMex exits unless you " +
        "change it before then — with the sidebar's Read network name… button, or in Settings ▸ " +
        $"General ▸ Privacy ▸ Wi-Fi network name in any TelvoMex window.";

    /// <summary>
    /// Returns an empty string when the state agrees with the saved choice, so the Settings page
    /// shows no note then.
    /// </summary>
    public static string SettingNote(LocationConsentState state, WifiNetworkNameChoice persisted)
        => state switch
        {
            LocationConsentState.Allowed when persisted is not WifiNetworkNameChoice.Allow
                => SettingSessionAllowed,
            LocationConsentState.Declined when persisted is not WifiNetworkNameChoice.Deny
                => SettingSessionDeclined,
            LocationConsentState.Unconfirmed => SettingUnconfirmed,
            _ => "",
        };

    /// <summary>
    /// Throws on an undefined value rather than showing a label for a choice that does not exist.
    /// </summary>
    public static string Describe(WifiNetworkNameChoice choice) => choice switch
    {
        WifiNetworkNameChoice.Ask => "Ask before reading it",
        WifiNetworkNameChoice.Allow => "Read it",
        WifiNetworkNameChoice.Deny => "Never read it",
        _ => throw new ArgumentOutOfRangeException(nameof(choice), choice, "not a Wi-Fi network name choice"),
    };

    /// <summary>
    /// The sidebar's "this Wi-Fi connection's details were not read" sentence, for the three
    /// states in which no read is made: the question not yet answered, the read declined, and
    /// the settings file unreadable.
    /// </summary>
    public static string NotReadSentence(LocationConsentState state)
        => state switch
        {
            LocationConsentState.Undecided => SidebarAwaitingConsent,
            LocationConsentState.Declined => SidebarDeclined,
            LocationConsentState.Unconfirmed => SidebarUnconfirmed,
            _ => throw new ArgumentException("an allowed read is made, not withheld", nameof(state)),
        };
}
