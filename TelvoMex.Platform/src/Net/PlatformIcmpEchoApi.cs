/*
 * Sends one ICMP echo and returns the status, the replier's address, the measured round-trip time
 * and the replier's TTL. A static selector picks the Windows back end on Windows and the
 * Ping-based back end elsewhere. The Windows back end still forwards calls to a shared Ping-based
 * instance when it is not on Windows or the target is not IPv4. For an IPv4 target on Windows, it
 * opens an ICMP handle and copies the payload to unmanaged memory. It then starts IcmpSendEcho2,
 * which signals a manual-reset event, awaits that event on the thread pool and parses the reply
 * buffer.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using TelvoMex.Core.Probing;

namespace TelvoMex.Platform.Net;

/// <summary>
/// Chooses the ICMP echo back end for the build's operating system — the one place that
/// knows. Windows uses the <c>iphlpapi</c> helper API; other systems use the Core
/// <c>Ping</c> fallback.
/// </summary>
public static class PlatformIcmpEchoApi
{
    /// <summary>
    /// Initialized once, when the type initializes, so every access returns the same instance.
    /// </summary>
    public static IIcmpEchoApi ForCurrentPlatform { get; } =
        OperatingSystem.IsWindows()
            ? new WindowsIcmpEchoApi()
            : new PingIcmpEchoApi();
}

/// <summary>
/// The Windows ICMP echo back end: <c>IcmpSendEcho2</c> with event signalling. The
/// round-trip time is measured with a <see cref="Stopwatch"/> from the send until the
/// completion event is observed.
/// </summary>
internal sealed class WindowsIcmpEchoApi : IIcmpEchoApi
{
    /// <summary>
    /// Shared fallback used for non-Windows calls and for any destination that is not IPv4.
    /// </summary>
    private static readonly IIcmpEchoApi Portable = new PingIcmpEchoApi();

    private const int ErrorIoPending = 997;
    private const byte IpFlagDontFragment = 0x02;
    private const int ReplyBufferBytes = 4096;

    /// <inheritdoc />
    public async Task<IcmpEchoReply> SendEchoAsync(
        IPAddress destination,
        int ttl,
        bool dontFragment,
        byte[] payload,
        TimeSpan timeout,
        CancellationToken ct)
    {
        // Not Windows, or not IPv4: the datagram is sent through the portable
        // System.Net.NetworkInformation.Ping path.
        if (!OperatingSystem.IsWindows() || destination.AddressFamily != AddressFamily.InterNetwork)
        {
            return await Portable.SendEchoAsync(
                destination, ttl, dontFragment, payload, timeout, ct).ConfigureAwait(false);
        }

        ct.ThrowIfCancellationRequested();

        var handle = IcmpCreateFile();
        // IcmpCreateFile reports failure as zero or -1; no echo is sent and the result is Unknown
        // with a zero round-trip.
        if (handle == IntPtr.Zero || handle == new IntPtr(-1))
        {
            return new IcmpEchoReply(IPStatus.Unknown, null, 0, null);
        }

        var request = IntPtr.Zero;
        var reply = IntPtr.Zero;
        try
        {
            // Allocates at least one byte so an empty payload still gets a valid buffer; the copy
            // is then skipped and a size of 0 is passed.
            request = Marshal.AllocHGlobal(Math.Max(payload.Length, 1));
            if (payload.Length > 0)
            {
                Marshal.Copy(payload, 0, request, payload.Length);
            }

            reply = Marshal.AllocHGlobal(ReplyBufferBytes);
            // The TTL is clamped into byte range, so 0 becomes 1 and 300 becomes 255.
            var options = new IpOptionInformation
            {
                Ttl = (byte)Math.Clamp(ttl, 1, 255),
                Tos = 0,
                Flags = dontFragment ? IpFlagDontFragment : (byte)0,
                OptionsSize = 0,
                OptionsData = IntPtr.Zero,
            };

            // GetAddressBytes is in network order, and ToUInt32 reinterprets those bytes in
            // machine order, so the bytes in memory stay in network order for the call.
            var destinationAddress = BitConverter.ToUInt32(destination.GetAddressBytes(), 0);
            // The timeout is clamped to at least 1 ms, and the cast truncates fractions:
            // TimeSpan.Zero gives 1, and 2.7 ms gives 2.
            var timeoutMs = (uint)Math.Clamp(timeout.TotalMilliseconds, 1, int.MaxValue);

            using var completed = new ManualResetEvent(false);
            var sw = Stopwatch.StartNew();
            var status = IcmpSendEcho2(
                handle,
                completed.SafeWaitHandle.DangerousGetHandle(),
                IntPtr.Zero,
                IntPtr.Zero,
                destinationAddress,
                request,
                (ushort)payload.Length,
                ref options,
                reply,
                ReplyBufferBytes,
                timeoutMs);

            // A zero return is treated as success only when the last error is ERROR_IO_PENDING,
            // meaning the request is outstanding and the event will be set; any other zero return
            // is reported as Unknown.
            if (status == 0 && Marshal.GetLastWin32Error() != ErrorIoPending)
            {
                sw.Stop();
                return new IcmpEchoReply(IPStatus.Unknown, null, 0, null);
            }

            // The helper's own timeout bounds the wait; the grace only covers event delivery.
            await WaitAsync(completed, TimeSpan.FromMilliseconds(timeoutMs) + TimeSpan.FromSeconds(5))
                .ConfigureAwait(false);
            sw.Stop();

            // IcmpParseReplies returns the number of replies in the buffer; zero is reported as
            // TimedOut with the elapsed time. This also covers the case where WaitAsync gave up at
            // its bound.
            if (IcmpParseReplies(reply, ReplyBufferBytes) == 0)
            {
                return new IcmpEchoReply(IPStatus.TimedOut, null, sw.Elapsed.TotalMilliseconds, null);
            }

            var native = Marshal.PtrToStructure<IcmpEchoReplyNative>(reply);
            var replierStatus = (IPStatus)native.Status;
            // BitConverter.GetBytes reverses the reinterpretation done for the destination, giving
            // the bytes in address order. A zero address or a zero TTL is reported as null.
            var address = native.Address == 0 ? null : new IPAddress(BitConverter.GetBytes(native.Address));
            int? replierTtl = native.Options.Ttl == 0 ? null : native.Options.Ttl;

            return new IcmpEchoReply(
                replierStatus,
                address,
                sw.Elapsed.TotalMilliseconds,
                replierTtl);
        }
        finally
        {
            if (request != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(request);
            }

            if (reply != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(reply);
            }

            // Runs on every path after a valid handle was obtained, including the early Unknown
            // return.
            IcmpCloseHandle(handle);
        }
    }

    /// <summary>
    /// The returned task completes either when the handle is signalled or when the bound elapses;
    /// the two cases are not distinguished and the task never faults.
    /// RunContinuationsAsynchronously keeps the awaiting code off the thread-pool wait thread.
    /// </summary>
    private static Task WaitAsync(WaitHandle handle, TimeSpan bound)
    {
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        RegisteredWaitHandle? registration = null;
        registration = ThreadPool.RegisterWaitForSingleObject(
            handle,
            (_, _) =>
            {
                registration?.Unregister(null);
                tcs.TrySetResult();
            },
            null,
            bound,
            executeOnlyOnce: true);
        return tcs.Task;
    }

    // P/Invoke layouts (iphlpapi.dll). The ICMP_ECHO_REPLY structure:
    //   Address DWORD; Status DWORD; RoundTripTime DWORD; DataSize WORD; Reserved WORD;
    //   Data PVOID; Options IP_OPTION_INFORMATION (Ttl BYTE; Tos BYTE; Flags BYTE;
    //   OptionsSize BYTE; OptionsData PVOID).

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern IntPtr IcmpCreateFile();

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern bool IcmpCloseHandle(IntPtr handle);

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint IcmpSendEcho2(
        IntPtr icmpHandle,
        IntPtr eventHandle,
        IntPtr apcRoutine, // PIO_APC_ROUTINE
        IntPtr apcContext, // PVOID
        uint destinationAddress,
        IntPtr requestData,
        ushort requestSize,
        ref IpOptionInformation requestOptions,
        IntPtr replyBuffer,
        uint replySize,
        uint timeoutMs);

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint IcmpParseReplies(IntPtr replyBuffer, uint replySize);

    /// <summary>
    /// Sequential layout lets PtrToStructure read the fields at their native offsets, with each
    /// IntPtr sized to the process's bitness.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct IcmpEchoReplyNative
    {
        public uint Address;
        public uint Status;
        public uint RoundTripTime;
        public ushort DataSize;
        public ushort Reserved;
        public IntPtr Data;
        public IpOptionInformation Options;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct IpOptionInformation
    {
        public byte Ttl;
        public byte Tos;
        public byte Flags;
        public byte OptionsSize;
        public IntPtr OptionsData;
    }
}
