using System.Buffers.Binary;

namespace TelvoMex.Platform.Net;

/// <summary>
/// Reads the retransmit counters out of the kernels' TCP info structures. Pure byte decoding, so each
/// layout can be tested from captured bytes on any OS.
/// </summary>
internal static class TcpInfoDecoding
{
    /// <summary>TCP_INFO_v0: <c>Mss</c> (ULONG) at 4, <c>BytesRetrans</c> (ULONG) at 68, 88 bytes in all.</summary>
    internal const int WindowsMssOffset = 4;
    internal const int WindowsBytesRetransOffset = 68;
    internal const int WindowsSize = 88;

    /// <summary>struct tcp_info: <c>tcpi_total_retrans</c> (u32) at 100.</summary>
    internal const int LinuxTotalRetransOffset = 100;

    /// <summary>struct tcp_connection_info: <c>tcpi_maxseg</c> (u32) at 16, <c>tcpi_txretransmitbytes</c> (u64) at 72.</summary>
    internal const int MacOsMaxSegOffset = 16;
    internal const int MacOsTxRetransmitBytesOffset = 72;

    /// <summary>Retransmitted segments from a Windows <c>TCP_INFO_v0</c>: retransmitted bytes over the MSS, rounded up.</summary>
    public static long? TryDecodeWindows(ReadOnlySpan<byte> info)
    {
        if (info.Length < WindowsSize)
        {
            return null;
        }

        var mss = BinaryPrimitives.ReadUInt32LittleEndian(info[WindowsMssOffset..]);
        var bytes = BinaryPrimitives.ReadUInt32LittleEndian(info[WindowsBytesRetransOffset..]);
        return SegmentsFromBytes(bytes, mss);
    }

    /// <summary>Retransmitted segments from a Linux <c>struct tcp_info</c>: the kernel's own count.</summary>
    public static long? TryDecodeLinux(ReadOnlySpan<byte> info)
    {
        if (info.Length < LinuxTotalRetransOffset + sizeof(uint))
        {
            return null;
        }

        return BinaryPrimitives.ReadUInt32LittleEndian(info[LinuxTotalRetransOffset..]);
    }

    /// <summary>Retransmitted segments from a macOS <c>struct tcp_connection_info</c>: sent retransmit bytes over the MSS.</summary>
    public static long? TryDecodeMacOs(ReadOnlySpan<byte> info)
    {
        if (info.Length < MacOsTxRetransmitBytesOffset + sizeof(ulong))
        {
            return null;
        }

        var mss = BinaryPrimitives.ReadUInt32LittleEndian(info[MacOsMaxSegOffset..]);
        var bytes = BinaryPrimitives.ReadUInt64LittleEndian(info[MacOsTxRetransmitBytesOffset..]);
        return SegmentsFromBytes(bytes, mss);
    }

    /// <summary>A byte count over the MSS, rounded up so a partial segment still counts; no MSS gives no answer.</summary>
    private static long? SegmentsFromBytes(ulong bytes, uint mss)
    {
        if (mss == 0 || bytes > long.MaxValue)
        {
            return null;
        }

        return (long)((bytes + mss - 1) / mss);
    }
}
