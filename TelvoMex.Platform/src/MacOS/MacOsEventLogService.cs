using TelvoMex.Platform.Abstractions;

namespace TelvoMex.Platform.MacOS;

/// <summary>
/// The Monitor's event feed on macOS.
///
/// macOS has no EventLog and no ETW, and Apple's replacement — the unified log via
/// <c>log stream</c> / <c>NWPathMonitor</c> — is an App-territory API that the
/// Anchor's locked tool allow-list does not cover. So this ships no source, and the
/// Monitor's event path reports itself unavailable rather than fabricating events.
/// </summary>
public class MacOsEventLogService : IPlatformEventLog
{
    public bool IsAvailable => false;

    #pragma warning disable CS1998
    public async IAsyncEnumerable<SystemEvent> WatchNetworkEventsAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        // The sequence ends at once with no items, so a consumer's await foreach finishes
        // immediately and the cancellation token is never observed.
        await Task.CompletedTask;
        yield break;
    }
}
