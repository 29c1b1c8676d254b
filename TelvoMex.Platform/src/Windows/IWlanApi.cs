namespace TelvoMex.Platform.Windows;

/// <summary>
/// Access to the WLAN service: its adapters and the current connection of one of them.
/// </summary>
internal interface IWlanApi
{
    WlanAdapterList ListAdapters();

    /// <summary>
    /// Reads only the adapter named by this Guid, not every adapter.
    /// </summary>
    WlanConnectionRead ReadCurrentConnection(Guid adapter);
}
