using System.Buffers.Binary;
using System.IO.Compression;

namespace TelvoMex.Core.Capture;

/// <summary>
/// A count of records read from a capture file, with the file's format and a detail line.
/// </summary>
public sealed record PcapRecordCount(int? Count, string Format, string Detail)
{
    /// <summary>
    /// <c>true</c> only when a count was obtained; a null count is a non-result, never a zero.
    /// </summary>
    public bool IsAvailable => Count is not null;
}
