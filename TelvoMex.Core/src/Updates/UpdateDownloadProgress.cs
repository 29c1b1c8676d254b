namespace TelvoMex.Core.Updates;

/// <summary>
/// One reading of an update download's progress while the installer
/// arrives.  It holds the bytes received so far and the total the
/// response declared, so a caller can show a percentage.  The total is
/// null when the server left the length out; it is never a guessed
/// number.
/// </summary>
public readonly record struct UpdateDownloadProgress(
    long BytesReceived,
    long? TotalBytes);
