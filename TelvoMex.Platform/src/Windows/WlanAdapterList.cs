namespace TelvoMex.Platform.Windows;

/// <summary>
/// What listing the WLAN adapters gave: the adapters, or the native call that failed and its error code.
/// </summary>
/// <param name="Adapters">The adapters listed; empty when the listing failed.</param>
/// <param name="Error">The Win32 error of the failing call; 0 when the listing succeeded.</param>
/// <param name="FailedCall">The name of the native call that failed; null when none did.</param>
internal sealed record WlanAdapterList(IReadOnlyList<WlanAdapter> Adapters, uint Error, string? FailedCall)
{
    /// <summary>A successful listing.</summary>
    public static WlanAdapterList Listed(IReadOnlyList<WlanAdapter> adapters) => new(adapters, 0, null);

    /// <summary>A listing that stopped at <paramref name="call"/> with <paramref name="error"/>.</summary>
    public static WlanAdapterList Failed(string call, uint error) => new(Array.Empty<WlanAdapter>(), error, call);
}
