namespace TelvoMex.Core.Discovery;

/// <summary>
/// The Packet History export buttons (<see cref="L2FrameExports"/>); a refusal names the one
/// that was pressed.
/// </summary>
public enum L2ExportAffordance
{
    /// <summary>Tab-separated transcript to the clipboard.</summary>
    Copy,

    /// <summary>CSV report file.</summary>
    ExportCsv,

    /// <summary>pcapng capture file.</summary>
    ExportPcap,
}
