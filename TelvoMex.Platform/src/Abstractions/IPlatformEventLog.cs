namespace TelvoMex.Platform.Abstractions;

/// <summary>
/// Platform observation of system events on network adapters.
/// </summary>
public interface IPlatformEventLog
{
    /// <summary>
    /// Subscribe to network-state events as they arrive.
    /// </summary>
    IAsyncEnumerable<SystemEvent> WatchNetworkEventsAsync(CancellationToken ct = default);

    /// <summary>True when this platform can read network events.</summary>
    bool IsAvailable { get; }
}
