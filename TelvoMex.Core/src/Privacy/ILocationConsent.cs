namespace TelvoMex.Core.Privacy;

/// <summary>
/// Answers whether the connected Wi-Fi network's name may be read, which Windows counts as
/// location use.
/// </summary>
public interface ILocationConsent
{
    /// <summary>The current decision, evaluated from the saved choice and any session answer.</summary>
    LocationConsentState State { get; }
}
