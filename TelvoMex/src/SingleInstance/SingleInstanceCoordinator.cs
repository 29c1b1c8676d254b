using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace TelvoMex.App.SingleInstance;

/// <summary>
/// One primary TelvoMex window per user. The primary holds an exclusive lock file and listens on a
/// local (Unix-domain) socket beside it; a later GUI launch that loses the lock hands its argv to
/// the primary over that socket and exits. Nothing here leaves the machine.
/// </summary>
internal static class SingleInstanceCoordinator
{
    private const string LockFileName = "telvomex-instance.lock";
    private const string SocketFileName = "telvomex-instance.sock";
    private static readonly TimeSpan HandOffTimeout = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan PromotionPoll = TimeSpan.FromMilliseconds(500);

    private static readonly object Gate = new();
    private static FileStream? _lock;
    private static Socket? _listener;

    /// <summary>True when this OS can carry a hand-off (Unix-domain sockets).</summary>
    public static bool IsSupported => Socket.OSSupportsUnixDomainSockets;

    /// <summary>
    /// The per-user folder of the lock and the socket. TELVOMEX_INSTANCE_DIR overrides it, so two
    /// independent sets of windows (or a test) can run side by side.
    /// </summary>
    internal static string InstanceDirectory
    {
        get
        {
            var overridden = Environment.GetEnvironmentVariable("TELVOMEX_INSTANCE_DIR");
            if (!string.IsNullOrEmpty(overridden)) return overridden;
            var runtime = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
            return !string.IsNullOrEmpty(runtime)
                ? runtime
                : Path.Combine(Path.GetTempPath(), "telvomex-" + Environment.UserName);
        }
    }

    private static string LockPath => Path.Combine(InstanceDirectory, LockFileName);

    private static string SocketPath => Path.Combine(InstanceDirectory, SocketFileName);

    /// <summary>
    /// Claims the primary slot. False only when another live process holds it; any other failure
    /// (an unwritable folder, say) leaves this process primary so a window still opens.
    /// </summary>
    public static bool TryBecomePrimary()
    {
        lock (Gate)
        {
            if (_lock is not null) return true;
            try
            {
                Directory.CreateDirectory(InstanceDirectory);
                _lock = new FileStream(LockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                return true;
            }
            catch (IOException)
            {
                // Held by the current primary.
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return true;
            }
        }
    }

    /// <summary>
    /// Sends <paramref name="args"/> to the primary and waits for its acknowledgement.
    /// </summary>
    public static bool TryHandOff(string[] args, out string? error)
    {
        error = null;
        if (!IsSupported)
        {
            error = "hand-off is not supported on this platform";
            return false;
        }

        try
        {
            using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            socket.SendTimeout = (int)HandOffTimeout.TotalMilliseconds;
            socket.ReceiveTimeout = (int)HandOffTimeout.TotalMilliseconds;
            socket.Connect(new UnixDomainSocketEndPoint(SocketPath));

            var payload = JsonSerializer.SerializeToUtf8Bytes(args);
            var frame = new byte[4 + payload.Length];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(frame, payload.Length);
            payload.CopyTo(frame, 4);
            socket.Send(frame);

            var ack = new byte[1];
            if (socket.Receive(ack) == 1 && ack[0] == 1) return true;
            error = "the primary instance did not acknowledge the hand-off";
            return false;
        }
        catch (Exception ex) when (ex is SocketException or IOException or ObjectDisposedException)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Opens the hand-off listener. Each accepted argv is acknowledged and given to
    /// <paramref name="onReceive"/> on a background thread.
    /// </summary>
    public static void StartServer(Action<string[]> onReceive, Action<string, Exception?> onError)
    {
        if (!IsSupported) return;
        try
        {
            Directory.CreateDirectory(InstanceDirectory);
            // Only the lock holder gets here, so a socket file left behind is a dead primary's.
            if (File.Exists(SocketPath)) File.Delete(SocketPath);
            var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            listener.Bind(new UnixDomainSocketEndPoint(SocketPath));
            listener.Listen(8);
            lock (Gate) _listener = listener;
            new Thread(() => AcceptLoop(listener, onReceive, onError)) { IsBackground = true, Name = "CLI hand-off" }.Start();
        }
        catch (Exception ex)
        {
            onError("CLI hand-off listener could not start", ex);
        }
    }

    /// <summary>
    /// Waits in the background for the current primary to exit, then takes the slot and calls
    /// <paramref name="onPromoted"/>.
    /// </summary>
    public static void BeginPrimaryPromotion(Action onPromoted, Action<string, Exception?> onError)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                while (!TryBecomePrimary())
                    await Task.Delay(PromotionPoll).ConfigureAwait(false);
                onPromoted();
            }
            catch (Exception ex)
            {
                onError("Primary promotion failed", ex);
            }
        });
    }

    private static void AcceptLoop(Socket listener, Action<string[]> onReceive, Action<string, Exception?> onError)
    {
        while (true)
        {
            Socket client;
            try
            {
                client = listener.Accept();
            }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
            {
                return;
            }

            try
            {
                using (client)
                {
                    client.ReceiveTimeout = (int)HandOffTimeout.TotalMilliseconds;
                    var header = ReceiveExactly(client, 4);
                    var length = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(header);
                    if (length < 0 || length > 1 << 20) throw new InvalidDataException($"hand-off frame of {length} bytes");
                    var args = JsonSerializer.Deserialize<string[]>(ReceiveExactly(client, length)) ?? [];
                    client.Send(new byte[] { 1 });
                    onReceive(args);
                }
            }
            catch (Exception ex)
            {
                onError("CLI hand-off receive failed", ex);
            }
        }
    }

    private static byte[] ReceiveExactly(Socket socket, int count)
    {
        var buffer = new byte[count];
        var read = 0;
        while (read < count)
        {
            var n = socket.Receive(buffer, read, count - read, SocketFlags.None);
            if (n == 0) throw new IOException("hand-off connection closed early");
            read += n;
        }
        return buffer;
    }
}
