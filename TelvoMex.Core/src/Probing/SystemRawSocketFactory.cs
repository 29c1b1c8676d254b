/*
 * Wraps a BCL Socket behind the IRawSocket interface by forwarding each member straight to it, and
 * SystemRawSocketFactory builds a new Socket for the requested address family, socket type and
 * protocol and hands back that wrapper. The wrapper owns the socket it holds, so disposing it
 * closes the socket.
 */
using System.Net.Sockets;

namespace TelvoMex.Core.Probing;

/// <summary>
/// The one place the library touches the BCL Socket type. Everything else
/// in the codebase uses the <see cref="IRawSocket"/> abstraction.
/// </summary>
internal sealed class SystemRawSocket : IRawSocket
{
    private readonly Socket _socket;

    public SystemRawSocket(Socket socket)
    {
        _socket = socket;
    }

    /// <summary>
    /// Only meaningful after Bind or Connect, because the underlying socket reports a null local
    /// endpoint until then.
    /// </summary>
    public System.Net.EndPoint LocalEndPoint => _socket.LocalEndPoint!;

    public int ReceiveTimeout
    {
        get => _socket.ReceiveTimeout;
        set => _socket.ReceiveTimeout = value;
    }

    public int SendTimeout
    {
        get => _socket.SendTimeout;
        set => _socket.SendTimeout = value;
    }

    public bool Blocking
    {
        get => _socket.Blocking;
        set => _socket.Blocking = value;
    }

    public void SetSocketOption(SocketOptionLevel level, SocketOptionName name, int value)
        => _socket.SetSocketOption(level, name, value);

    public void SetDscp(int dscpValue)
        => DscpSocketMarking.Apply(_socket, dscpValue);

    /// <summary>
    /// Socket.Ttl is a short, so the value is narrowed; any IP TTL in 0–255 passes through
    /// unchanged.
    /// </summary>
    public void SetTtl(int ttl)
        => _socket.Ttl = (short)ttl;

    public void Bind(System.Net.EndPoint localEP)
        => _socket.Bind(localEP);

    public void Connect(System.Net.EndPoint remote)
        => _socket.Connect(remote);

    public System.Threading.Tasks.ValueTask ConnectAsync(System.Net.EndPoint remote, CancellationToken ct)
        => _socket.ConnectAsync(remote, ct);

    public System.Threading.Tasks.ValueTask<int> SendToAsync(
        ReadOnlyMemory<byte> buffer, SocketFlags flags,
        System.Net.EndPoint remoteEndPoint, CancellationToken ct)
        => _socket.SendToAsync(buffer, flags, remoteEndPoint, ct);

    public System.Threading.Tasks.ValueTask<SocketReceiveFromResult> ReceiveFromAsync(
        Memory<byte> buffer, SocketFlags flags,
        System.Net.EndPoint remoteEndPoint, CancellationToken ct)
        => _socket.ReceiveFromAsync(buffer, flags, remoteEndPoint, ct);

    public System.Threading.Tasks.ValueTask<int> ReceiveAsync(
        Memory<byte> buffer, SocketFlags flags, CancellationToken ct)
        => _socket.ReceiveAsync(buffer, flags, ct);

    /// <summary>
    /// Closes the wrapped socket, so nothing else should keep using the Socket passed to the
    /// constructor afterwards.
    /// </summary>
    public void Dispose() => _socket.Dispose();
}

public sealed class SystemRawSocketFactory : IRawSocketFactory
{
    /// <summary>
    /// Holds no state, so one shared instance serves all callers; each Create call still returns a
    /// fresh socket that the caller must dispose.
    /// </summary>
    public static readonly SystemRawSocketFactory Instance = new();

    public IRawSocket Create(AddressFamily af, SocketType type, ProtocolType proto)
        => new SystemRawSocket(new Socket(af, type, proto));
}
