namespace TelvoMex.Platform.Windows;

/// <summary>
/// One adapter the WLAN service lists: its interface Guid and whether it is connected.
/// </summary>
internal sealed record WlanAdapter(Guid Id, bool IsConnected);
