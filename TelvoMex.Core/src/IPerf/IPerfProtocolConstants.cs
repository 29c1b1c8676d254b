namespace TelvoMex.Core.IPerf;

/// <summary>
/// Wire protocol constants shared by the client and server. The framing is intentionally minimal
/// — a 4-byte magic so the two sides can refuse to run against anything that isn't a native TelvoMex
/// iperf3-alike on the other end.
/// </summary>
internal static class IPerfProtocolConstants
{
    internal readonly static byte[] Magic = "IPVW"u8.ToArray();
    internal readonly static byte[] Ack = "IPOK"u8.ToArray();
    internal readonly static byte[] Reject = "IPER"u8.ToArray();

    internal const int HandshakeSize = 4 // magic
                                     + 1 // protocol
                                     + 1 // direction
                                     + 1 // duration seconds
                                     + 1; // stream count

    internal const int ResponseSize = 4; // "IPOK" or "IPER"

    internal static byte[] EncodeHandshake(IPerfConfig config)
    {
        var buffer = new byte[HandshakeSize];
        Magic.CopyTo(buffer.AsSpan());
        buffer[4] = (byte)config.Protocol;
        buffer[5] = (byte)config.Direction;
        // Clamping before the byte cast keeps values from wrapping: 300 seconds is sent as 255,
        // and 0 as 1.
        buffer[6] = (byte)Math.Clamp(config.DurationSeconds, 1, 255);
        buffer[7] = (byte)Math.Clamp(config.Streams, 1, 128);
        return buffer;
    }

    internal static bool TryDecodeHandshake(ReadOnlySpan<byte> header, out IPerfProtocol protocol, out IPerfDirection direction, out int durationSeconds, out int streams)
    {
        // Out parameters must be set on every return path, so failed decodes still yield TCP,
        // upload, 10 seconds and 1 stream.
        protocol = IPerfProtocol.Tcp;
        direction = IPerfDirection.Upload;
        durationSeconds = 10;
        streams = 1;

        if (header.Length < HandshakeSize)
            return false;

        // Magic match.
        if (!header[..Magic.Length].SequenceEqual(Magic))
            return false;

        // Out-of-range bytes are clamped rather than rejected, so a protocol byte of 7 decodes as
        // value 1.
        protocol = (IPerfProtocol)Math.Clamp((int)header[4], 0, 1);
        direction = (IPerfDirection)Math.Clamp((int)header[5], 0, 2);
        // These ranges mirror the encoder's, so both sides agree on limits.
        durationSeconds = Math.Clamp((int)header[6], 1, 255);
        streams = Math.Clamp((int)header[7], 1, 128);
        return true;
    }
}
