using System.Runtime.CompilerServices;
using TelvoMex.Platform.Abstractions;
using Microsoft.Extensions.Logging;

namespace TelvoMex.Platform.Windows;

/// <summary>
/// Windows implementation of event log service for correlating network events.
/// NOTE: This is a stub pending full implementation in v3.0.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public class WindowsEventLogService : IPlatformEventLog
{
    private readonly ILogger<WindowsEventLogService> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="WindowsEventLogService"/> class.
    /// </summary>
    /// <param name="logger">Logger instance.</param>
    public WindowsEventLogService(ILogger<WindowsEventLogService> logger)
    {
        _logger = logger;
    }

    /// <inheritdoc />
    public bool IsAvailable => true; // Windows Event Log available on all Windows installations

    /// <inheritdoc />
    public async IAsyncEnumerable<SystemEvent> WatchNetworkEventsAsync(
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // The sequence completes at once with no events, so consumers just see an empty stream.
        _logger.LogDebug("WindowsEventLogService: event log correlation deferred to v3.0");

        // Stub: Event log watching deferred to v3.0.
        await Task.CompletedTask;

        yield break;
    }
}
