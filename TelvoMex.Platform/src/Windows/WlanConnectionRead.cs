using TelvoMex.Platform.Abstractions;

namespace TelvoMex.Platform.Windows;

/// <summary>
/// What reading one adapter's current connection gave: the Win32 error (0 on success) and the link read.
/// </summary>
/// <param name="Error">The Win32 error of the read; 0 when it succeeded.</param>
/// <param name="Link">The connection's details; null when the read failed.</param>
internal sealed record WlanConnectionRead(uint Error, WifiInfo? Link);
