namespace TelvoMex.Core.Privacy;

/// <summary>
/// The saved answer to "may TelvoMex read the connected Wi-Fi network's name?", stored as a
/// number in <c>settings.privacy.wifiNetworkName</c>; the default value asks first.
/// </summary>
public enum WifiNetworkNameChoice
{
    /// <summary>Ask before reading it (the default, and the value for anything unrecognised).</summary>
    Ask = 0,

    /// <summary>Read it without asking.</summary>
    Allow = 1,

    /// <summary>Never read it.</summary>
    Deny = 2,
}
