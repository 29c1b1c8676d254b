using System.Net.Sockets;
using TelvoMex.Core.IPerf;

namespace TelvoMex.Platform.Net;

/// <summary>
/// Chooses the <see cref="ITcpRetransmitReader"/> for the operating system this build is running on.
/// </summary>
/// <remarks>
/// One place decides, so Core never learns which operating system it is on. Windows gets
/// <c>SIO_TCP_INFO</c>, Linux gets <c>TCP_INFO</c>, macOS gets <c>TCP_CONNECTION_INFO</c>,
/// everything else is the explicit <see cref="UnsupportedTcpRetransmitReader"/>.
/// </remarks>
public static class PlatformTcpRetransmitReader
{
    internal const int IpprotoTcp = 6;

    /// <summary>Linux <c>TCP_INFO</c> socket option.</summary>
    internal const int LinuxTcpInfo = 11;

    /// <summary>macOS <c>TCP_CONNECTION_INFO</c> socket option.</summary>
    internal const int MacOsTcpConnectionInfo = 0x106;

    /// <summary>Winsock <c>SIO_TCP_INFO</c> (<c>IOC_INOUT | IOC_VENDOR | 39</c>).</summary>
    internal const int WindowsSioTcpInfo = unchecked((int)0xd8000027);

    /// <summary>
    /// The retransmit reader for this build's operating system, absent on platforms that do not
    /// expose the option.
    /// </summary>
    public static ITcpRetransmitReader ForCurrentPlatform { get; } =
        OperatingSystem.IsWindows()
            ? new WindowsTcpRetransmitReader()
            : OperatingSystem.IsLinux()
                ? new LinuxTcpRetransmitReader()
                : OperatingSystem.IsMacOS()
                    ? new MacOsTcpRetransmitReader()
                    : UnsupportedTcpRetransmitReader.Instance;

    /// <summary>
    /// Guards a managed socket against an object that is no longer a readable TCP connection.
    /// </summary>
    internal static bool IsReadableTcpSocket(Socket socket)
    {
        // Null and disposed sockets give false instead of throwing, so each reader returns null
        // for them.
        if (socket is null)
        {
            return false;
        }

        try
        {
            // Connected can throw once the socket is disposed; that is caught here as false.
            return socket.ProtocolType == ProtocolType.Tcp && socket.Connected;
        }
        catch (ObjectDisposedException)
        {
            return false;
        }
    }
}

/// <summary>
/// The Windows <c>SIO_TCP_INFO</c> back end: the kernel's per-connection retransmitted byte
/// counter from <c>TCP_INFO_v0</c>, delivered as a counted value.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class WindowsTcpRetransmitReader : ITcpRetransmitReader
{
    // One shared all-zero version request — the call only reads it.
    private static readonly byte[] VersionZero = new byte[4];

    /// <inheritdoc />
    public bool IsSupported => true;

    /// <inheritdoc />
    public string CapabilityDescription =>
        "TCP retransmits read from Windows SIO_TCP_INFO — the kernel reports retransmitted bytes, " +
        "so the segment count shown is derived from those bytes over the connection MSS.";

    /// <inheritdoc />
    public long? TryReadRetransmittedSegments(Socket socket)
    {
        if (!PlatformTcpRetransmitReader.IsReadableTcpSocket(socket))
        {
            return null;
        }

        // An 88-byte version-0 TCP_INFO_v0 buffer.
        var buffer = new byte[TcpInfoDecoding.WindowsSize];
        int received;
        try
        {
            // The shared version array is passed as input only; it must not be handed to anything
            // that writes into it.
            received = socket.IOControl(PlatformTcpRetransmitReader.WindowsSioTcpInfo, VersionZero, buffer);
            if (received < TcpInfoDecoding.WindowsSize)
            {
                return null;
            }
        }
        catch (SocketException)
        {
            return null; // not a readable TCP connection — an omitted line, not an error
        }
        catch (ObjectDisposedException)
        {
            return null;
        }
        catch (PlatformNotSupportedException)
        {
            return null;
        }
        catch (InvalidOperationException)
        {
            return null;
        }

        return TcpInfoDecoding.TryDecodeWindows(buffer);
    }
}

/// <summary>
/// The Linux <c>TCP_INFO</c> back end: <c>tcpi_total_retrans</c> of the kernel's
/// <c>struct tcp_info</c>.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
internal sealed class LinuxTcpRetransmitReader : ITcpRetransmitReader
{
    /// <inheritdoc />
    public bool IsSupported => true;

    /// <inheritdoc />
    public string CapabilityDescription =>
        "TCP retransmits read from Linux TCP_INFO (tcpi_total_retrans) — a counted number of " +
        "retransmitted segments.";

    /// <inheritdoc />
    public long? TryReadRetransmittedSegments(Socket socket)
    {
        if (!PlatformTcpRetransmitReader.IsReadableTcpSocket(socket))
        {
            return null;
        }

        // A struct tcp_info buffer; the kernel writes as much of it as it knows.
        var buffer = new byte[104];
        try
        {
            var written = socket.GetRawSocketOption(
                PlatformTcpRetransmitReader.IpprotoTcp,
                PlatformTcpRetransmitReader.LinuxTcpInfo,
                buffer);
            // The written count is clamped to the buffer length, so a negative or oversized value
            // cannot make the span go out of range.
            return TcpInfoDecoding.TryDecodeLinux(buffer.AsSpan(0, Math.Clamp(written, 0, buffer.Length)));
        }
        catch (SocketException)
        {
            return null;
        }
        catch (ObjectDisposedException)
        {
            return null;
        }
        catch (PlatformNotSupportedException)
        {
            return null;
        }
    }
}

/// <summary>
/// The macOS <c>TCP_CONNECTION_INFO</c> back end: the kernel's per-connection retransmitted
/// byte counter on the sending side, delivered as a counted value.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("macos")]
internal sealed class MacOsTcpRetransmitReader : ITcpRetransmitReader
{
    /// <inheritdoc />
    public bool IsSupported => true;

    /// <inheritdoc />
    public string CapabilityDescription =>
        "TCP retransmits read from macOS TCP_CONNECTION_INFO — the kernel reports retransmitted " +
        "bytes on the sending side, so the segment count shown is derived from those bytes over " +
        "the connection MSS.";

    /// <inheritdoc />
    public long? TryReadRetransmittedSegments(Socket socket)
    {
        if (!PlatformTcpRetransmitReader.IsReadableTcpSocket(socket))
        {
            return null;
        }

        // A struct tcp_connection_info buffer; the kernel writes as much of it as it knows.
        var buffer = new byte[112];
        try
        {
            var written = socket.GetRawSocketOption(
                PlatformTcpRetransmitReader.IpprotoTcp,
                PlatformTcpRetransmitReader.MacOsTcpConnectionInfo,
                buffer);
            return TcpInfoDecoding.TryDecodeMacOs(buffer.AsSpan(0, Math.Clamp(written, 0, buffer.Length)));
        }
        catch (SocketException)
        {
            return null;
        }
        catch (ObjectDisposedException)
        {
            return null;
        }
        catch (PlatformNotSupportedException)
        {
            return null;
        }
    }
}
