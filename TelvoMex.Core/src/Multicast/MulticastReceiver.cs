using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace TelvoMex.Core.Multicast;

/// <summary>
/// Listens on multicast groups to detect group memberships on the local network.
/// Joins groups and monitors incoming multicast packets via UDP socket.
/// </summary>
public class MulticastReceiver : IDisposable
{
    private readonly ILogger _logger;
    private readonly string _groupAddress;
    private readonly int _port;
    private Socket? _socket;
    private bool _disposed;

    public event EventHandler<MulticastPacket>? PacketReceived;

    /// <summary>
    /// The live membership this receiver currently holds an open socket for —
    /// the same object JoinAsync returned — or null once ReceiveAsync's
    /// finally block has torn down.
    /// </summary>
    public MulticastMembership? ActiveMembership { get; protected set; }

    public bool IsListening { get; private set; }

    public MulticastReceiver(string multicastGroupAddress, int port, ILogger logger)
    {
        _groupAddress = multicastGroupAddress;
        _port = port;
        _logger = logger;
    }

    /// <summary>True when the address is in the IPv4 multicast range 224.0.0.0/4.</summary>
    public static bool IsMulticastGroup(string address) =>
        IPAddress.TryParse(address, out var ip) && IsMulticastGroup(ip);

    public static bool IsMulticastGroup(IPAddress address) =>
        address.AddressFamily == AddressFamily.InterNetwork && (address.GetAddressBytes()[0] & 0xF0) == 0xE0;

    /// <summary>
    /// Records what a receiver holds while it is listening: the group, the port
    /// and the local address the join landed on.
    /// </summary>
    protected static MulticastMembership CreateMembership(
        string groupAddress, int port, IPAddress interfaceAddress)
        => new(groupAddress, port, interfaceAddress);

    /// <summary>
    /// Adopts a socket that has already been bound and joined to its multicast
    /// group(s). Records the socket, builds the membership through
    /// <see cref="CreateMembership"/>, makes it the active membership and
    /// returns it, so it can be passed to <see cref="ReceiveAsync"/>.
    /// </summary>
    protected MulticastMembership AdoptJoinedSocket(Socket socket, IPAddress acceptedOn)
    {
        ArgumentNullException.ThrowIfNull(socket);
        // The receiver takes ownership of the socket here; from now on only Dispose closes it.
        _socket = socket;
        var membership = CreateMembership(_groupAddress, _port, acceptedOn);
        ActiveMembership = membership;
        return membership;
    }

    /// <summary>
    /// Joins the group and returns the membership the join produces — the join
    /// half of <see cref="ListenAsync"/>, which calls this and then
    /// <see cref="ReceiveAsync"/>. A named <paramref name="interfaceName"/> is joined by its index,
    /// so an interface without an IPv4 address of its own can be joined too.
    /// </summary>
    public virtual async Task<MulticastMembership> JoinAsync(IPAddress? localAddress, CancellationToken ct, string? interfaceName = null)
    {
        // This is checked before Task.Run, so a bad group fails without opening a socket, and the
        // IPAddress.Parse in JoinCore can rely on it.
        if (!IsMulticastGroup(_groupAddress))
        {
            throw new InvalidOperationException(
                $"{_groupAddress} is not an IPv4 multicast group — multicast is 224.0.0.0 to 239.255.255.255");
        }

        // Enumerating interfaces and joining are blocking calls, so they run off the caller's
        // thread. ct only stops the work from starting.
        return await Task.Run(() => JoinCore(localAddress, interfaceName), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Opens a socket, joins the group on the requested interface (or, for
    /// <see cref="IPAddress.Any"/>, on the first suitable one that accepts the
    /// join), and returns the membership describing what it holds.
    /// </summary>
    private MulticastMembership JoinCore(IPAddress? localAddress, string? interfaceName)
    {
        var groupAddr = IPAddress.Parse(_groupAddress);
        var bindAddr = localAddress ?? IPAddress.Any;

        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        try
        {
            // ReuseAddress must be set before Bind so other sockets on this host can bind the same
            // port.
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            // The socket binds to Any on every path; the chosen interface only affects the
            // membership.
            socket.Bind(new IPEndPoint(IPAddress.Any, _port));

            // Join multicast group. When no interface was requested, try the
            // candidates one by one and keep the address the join landed on,
            // so the later leave uses the same interface.
            IPAddress? interfaceAddress = null;

            if (interfaceName is not null)
            {
                var nic = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                    .FirstOrDefault(n => n.Name == interfaceName)
                    ?? throw new InvalidOperationException($"There is no network interface named {interfaceName}");
                socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership,
                    new MulticastOption(groupAddr, nic.GetIPProperties().GetIPv4Properties().Index));
                interfaceAddress = bindAddr;
            }
            // A null localAddress ends up here too.
            else if (bindAddr.Equals(IPAddress.Any))
            {
                // Try joining on all suitable interfaces
                foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up)
                        continue;
                    if (nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                        continue;

                    foreach (var addr in nic.GetIPProperties().UnicastAddresses)
                    {
                        if (addr.Address.AddressFamily != AddressFamily.InterNetwork)
                            continue;

                        try
                        {
                            socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership,
                                new MulticastOption(groupAddr, addr.Address));
                            _logger.LogDebug("Multicast: joined {Group} on {Nic} ({Addr})", _groupAddress, nic.Name, addr.Address);
                            interfaceAddress = addr.Address;
                            // Only the first accepted address is kept, because ReceiveAsync drops
                            // exactly one membership on exit.
                            break;
                        }
                        catch (SocketException ex)
                        {
                            _logger.LogDebug("Multicast: join failed on {Nic} ({Addr}): {Error}", nic.Name, addr.Address, ex.Message);
                        }
                    }

                    // Leave the interface loop as well once a join has succeeded.
                    if (interfaceAddress != null)
                        break;
                }

                if (interfaceAddress == null)
                {
                    throw new InvalidOperationException($"Could not join multicast group {_groupAddress} on any interface");
                }
            }
            else
            {
                // An explicit address has no fallback: a failed join throws and the socket is
                // closed below.
                socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership,
                    new MulticastOption(groupAddr, bindAddr));
                interfaceAddress = bindAddr;
            }

            _logger.LogInformation("Multicast: joined {Group}:{Port} on {Interface}", _groupAddress, _port, interfaceAddress);

            return AdoptJoinedSocket(socket, interfaceAddress);
        }
        catch
        {
            // Errors from Close are swallowed so that the original exception is the one rethrown.
            try
            {
                socket.Close();
            }
            catch
            {
            }

            socket.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Receive half of <see cref="ListenAsync"/>: receives datagrams on the
    /// socket joined by this receiver's own <see cref="JoinAsync"/> until
    /// cancelled, raising <see cref="PacketReceived"/> for each, then leaves
    /// the group. Clears <c>IsListening</c> and <c>ActiveMembership</c> on exit.
    /// </summary>
    public virtual async Task ReceiveAsync(MulticastMembership membership, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(membership);
        // This is a reference check, so a membership from another receiver, or from an earlier
        // join on this one, is rejected even if its fields match.
        if (!ReferenceEquals(membership, ActiveMembership))
        {
            throw new InvalidOperationException(
                "ReceiveAsync requires the membership returned by this receiver's own JoinAsync");
        }

        if (_socket is not { } socket)
        {
            throw new InvalidOperationException("ReceiveAsync called on a receiver that holds no open socket");
        }

        // This is set only after both checks have passed.
        IsListening = true;
        // 65536 bytes hold any UDP datagram. The buffer is reused on every pass, so each datagram
        // is copied out before raising the event.
        var buffer = new byte[65536];

        try
        {
            while (!ct.IsCancellationRequested)
            {
                // A fresh endpoint each pass, because ReceiveFrom overwrites it through ref.
                EndPoint remoteEp = new IPEndPoint(IPAddress.Any, 0);
                int received;

                try
                {
                    // Use polling with timeout so we can check cancellation
                    received = await Task.Run(() =>
                    {
                        // 500_000 microseconds is 0.5 s. A timeout returns 0, so cancellation is
                        // noticed within about half a second; the token passed to Task.Run cannot
                        // interrupt a poll that is already running.
                        if (!socket.Poll(500_000, SelectMode.SelectRead))
                            return 0;
                        return socket.ReceiveFrom(buffer, ref remoteEp);
                    }, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (SocketException ex)
                {
                    _logger.LogDebug("Multicast receive error: {Error}", ex.Message);
                    continue;
                }

                // Covers poll timeouts and zero-length datagrams alike.
                if (received <= 0)
                    continue;

                var remote = (IPEndPoint)remoteEp;
                var rawData = new byte[received];
                Array.Copy(buffer, rawData, received);

                // The group and port come from the membership, because the socket reports only the
                // sender.
                var packet = new MulticastPacket
                {
                    Timestamp = DateTimeOffset.UtcNow,
                    SourceAddress = remote.Address.ToString(),
                    SourcePort = remote.Port,
                    GroupAddress = membership.GroupAddress,
                    DestPort = membership.Port,
                    RawData = rawData,
                    Length = received,
                    IpProtocol = PacketDotNet.ProtocolType.Udp
                };

                _logger.LogTrace("Multicast packet: {Source}:{SrcPort} → {Group}:{DstPort} ({Len} bytes)",
                    packet.SourceAddress, packet.SourcePort, membership.GroupAddress, membership.Port, received);

                // An exception from a handler ends the loop and passes through the finally below.
                PacketReceived?.Invoke(this, packet);
            }
        }
        finally
        {
            // The membership is cleared so it cannot be passed to ReceiveAsync again. The socket
            // stays open until Dispose.
            IsListening = false;
            ActiveMembership = null;
            // Leaving uses the interface recorded at join time; any error while leaving is ignored
            // so it cannot replace the loop's outcome.
            try
            {
                var groupAddr = IPAddress.Parse(membership.GroupAddress);
                socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.DropMembership,
                    new MulticastOption(groupAddr, membership.InterfaceAddress));
                _logger.LogInformation("Multicast: left {Group}:{Port}", membership.GroupAddress, membership.Port);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Join multicast group and receive packets until cancelled. A thin
    /// composition of <see cref="JoinAsync"/> and <see cref="ReceiveAsync"/>.
    /// </summary>
    public async Task ListenAsync(IPAddress? localAddress, CancellationToken ct)
    {
        var membership = await JoinAsync(localAddress, ct).ConfigureAwait(false);
        await ReceiveAsync(membership, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Send a UDP datagram to a multicast group (for general multicast utilities).
    /// </summary>
    public async Task SendAsync(byte[] data, int ttl = 32, CancellationToken ct = default)
    {
        using var sendSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        // Each send uses its own short-lived socket, separate from the receive socket. The TTL
        // bounds how many router hops the datagram crosses.
        sendSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, ttl);

        var dest = new IPEndPoint(IPAddress.Parse(_groupAddress), _port);
        await Task.Run(() => sendSocket.SendTo(data, dest), ct).ConfigureAwait(false);
        _logger.LogDebug("Multicast: sent {Len} bytes to {Group}:{Port} TTL={TTL}",
            data.Length, _groupAddress, _port, ttl);
    }

    public void Dispose()
    {
        // Repeated calls do nothing.
        if (_disposed) return;
        _disposed = true;
        ActiveMembership = null;
        // Swallowing errors from Close ensures Dispose and SuppressFinalize still run.
        try { _socket?.Close(); } catch { }
        _socket?.Dispose();
        GC.SuppressFinalize(this);
    }
}
