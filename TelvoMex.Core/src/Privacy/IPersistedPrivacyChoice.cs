namespace TelvoMex.Core.Privacy;

/// <summary>
/// Where the Wi-Fi network name choice is saved: the settings file, or the settings store's
/// snapshot when the store is not file-backed.
/// </summary>
internal interface IPersistedPrivacyChoice
{
    /// <summary>
    /// The saved choice, or <see langword="null"/> when it could not be read this instant.
    /// </summary>
    WifiNetworkNameChoice? Read();

    /// <summary>
    /// Saves <paramref name="choice"/>; on failure returns <see langword="false"/> with the
    /// reason in <paramref name="error"/>.
    /// </summary>
    bool TryWrite(WifiNetworkNameChoice choice, out string? error);
}
