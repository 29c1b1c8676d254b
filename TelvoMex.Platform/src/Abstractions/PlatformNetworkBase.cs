/*
 * Abstract base for platform network adapters: derived classes supply every snapshot query, while
 * the base turns the runtime's NetworkChange address and availability events into one async
 * stream. Each enumeration of WatchForChangesAsync gets its own channel and handler pair, the
 * handlers write into the channel, the loop drains it, and the finally block unsubscribes both
 * handlers. If subscribing throws, the stream ends without yielding anything.
 */
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace TelvoMex.Platform.Abstractions;

/// <summary>
/// Shared behaviour for platform network adapters.
/// </summary>
public abstract class PlatformNetworkBase : IPlatformNetwork
{
    public abstract Task<IReadOnlyList<NetworkInterfaceInfo>> GetNetworkInterfacesAsync(
        CancellationToken ct = default);

    public abstract Task<string?> GetDefaultGatewayAsync(
        bool ipv6 = false,
        CancellationToken ct = default);

    public abstract Task<IReadOnlyList<DefaultGatewayInfo>> GetDefaultGatewaysAsync(
        bool ipv6 = false,
        CancellationToken ct = default);

    public abstract Task<IReadOnlyList<string>> GetDnsServersAsync(
        CancellationToken ct = default);

    public abstract Task<ArpTableSnapshot> GetArpTableAsync(
        CancellationToken ct = default);

    public abstract Task<WifiStateSnapshot> GetWifiStateAsync(
        CancellationToken ct = default);

    public abstract Task<IReadOnlyList<VpnAdapterInfo>> GetVpnAdaptersAsync(
        CancellationToken ct = default);

    public async IAsyncEnumerable<NetworkChangeEvent> WatchForChangesAsync(
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // Unbounded, so TryWrite from the event thread never drops an event; items queue until the
        // consumer reads. The writer is never completed, so the read loop ends only when ct is
        // cancelled and WaitToReadAsync throws.
        var changes = Channel.CreateUnbounded<NetworkChangeEvent>();

        NetworkAddressChangedEventHandler onAddressChanged = (_, _) =>
            changes.Writer.TryWrite(new NetworkChangeEvent(
                DateTimeOffset.UtcNow,
                "NetworkChange",
                "Network configuration changed"));

        // Availability changes produce the same event as address changes, so consumers cannot tell
        // the two apart.
        NetworkAvailabilityChangedEventHandler onAvailabilityChanged = (_, _) =>
            changes.Writer.TryWrite(new NetworkChangeEvent(
                DateTimeOffset.UtcNow,
                "NetworkChange",
                "Network configuration changed"));

        var subscribed = TrySubscribe(onAddressChanged, onAvailabilityChanged);

        try
        {
            if (subscribed)
            {
                while (await changes.Reader.WaitToReadAsync(ct).ConfigureAwait(false))
                {
                    // Drains everything already queued before awaiting again, so a burst of events
                    // costs one wait.
                    while (changes.Reader.TryRead(out var item))
                        yield return item;
                }
            }
        }
        finally
        {
            // Runs on cancellation, on error, or when the consumer disposes the enumerator early;
            // removing a handler that was never added does nothing.
            NetworkChange.NetworkAddressChanged -= onAddressChanged;
            NetworkChange.NetworkAvailabilityChanged -= onAvailabilityChanged;
        }
    }

    private static bool TrySubscribe(
        NetworkAddressChangedEventHandler onAddressChanged,
        NetworkAvailabilityChangedEventHandler onAvailabilityChanged)
    {
        // Subscribing can fail on some platforms; degrade quietly and end the stream instead of
        // surfacing an error.
        try
        {
            NetworkChange.NetworkAddressChanged += onAddressChanged;
            NetworkChange.NetworkAvailabilityChanged += onAvailabilityChanged;
            return true;
        }
        catch (Exception)
        {
            // Undoes the first subscription if the second one threw.
            NetworkChange.NetworkAddressChanged -= onAddressChanged;
            NetworkChange.NetworkAvailabilityChanged -= onAvailabilityChanged;
            return false;
        }
    }
}
