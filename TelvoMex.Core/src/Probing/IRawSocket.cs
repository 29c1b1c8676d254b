using System.Net;
using System.Net.Sockets;

namespace TelvoMex.Core.Probing;

/// <summary>
/// The socket operations the probe executors use, so the executors never touch the BCL
/// <see cref="Socket"/> directly and tests can substitute one. <see cref="SystemRawSocket"/>
/// is the operating-system implementation.
/// </summary>
public interface IRawSocket : IDisposable
{
    /// <summary>The bound local endpoint; read it after <see cref="Bind"/> or <see cref="Connect"/>.</summary>
    EndPoint LocalEndPoint { get; }

    /// <summary>Receive timeout in milliseconds; 0 means none.</summary>
    int ReceiveTimeout { get; set; }

    /// <summary>Send timeout in milliseconds; 0 means none.</summary>
    int SendTimeout { get; set; }

    /// <summary>Whether socket calls block.</summary>
    bool Blocking { get; set; }

    void SetSocketOption(SocketOptionLevel level, SocketOptionName name, int value);

    /// <summary>Marks outgoing packets with a DSCP code point (0–63); 0 or less leaves them unmarked.</summary>
    void SetDscp(int dscpValue);

    /// <summary>Sets the TTL (IPv6 hop limit) for outgoing packets.</summary>
    void SetTtl(int ttl);

    void Bind(EndPoint localEP);

    void Connect(EndPoint remote);

    ValueTask ConnectAsync(EndPoint remote, CancellationToken ct);

    ValueTask<int> SendToAsync(ReadOnlyMemory<byte> buffer, SocketFlags flags, EndPoint remoteEndPoint, CancellationToken ct);

    ValueTask<SocketReceiveFromResult> ReceiveFromAsync(Memory<byte> buffer, SocketFlags flags, EndPoint remoteEndPoint, CancellationToken ct);

    ValueTask<int> ReceiveAsync(Memory<byte> buffer, SocketFlags flags, CancellationToken ct);
}
