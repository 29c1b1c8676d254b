namespace TelvoMex.Core.Privacy;

/// <summary>
/// Whether the Wi-Fi network's name (which Windows counts as location) may be read right now.
/// </summary>
public enum LocationConsentState
{
    /// <summary>No answer exists yet: the user is asked before any read.</summary>
    Undecided = 0,

    /// <summary>The read is allowed, by the saved choice or for this session.</summary>
    Allowed = 1,

    /// <summary>The read is declined, by the saved choice or for this session.</summary>
    Declined = 2,

    /// <summary>The settings file could not be read, so no read is made.</summary>
    Unconfirmed = 3,

    /// <summary>The same value as <see cref="Allowed"/>, under the name the Wi-Fi readers use.</summary>
    Granted = Allowed,
}
