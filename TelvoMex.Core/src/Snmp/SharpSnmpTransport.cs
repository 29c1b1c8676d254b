/*
 * Adapts SharpSnmpLib's blocking request calls to the Task-based ISnmpTransport interface by
 * running each one on a thread-pool thread. Both methods check their arguments before any task
 * starts.
 */
using Lextm.SharpSnmpLib.Messaging;

using System.Net;

namespace TelvoMex.Core.Snmp;

using Discovery = Lextm.SharpSnmpLib.Messaging.Discovery;

/// <summary>
/// SNMP transport backed by SharpSnmpLib's synchronous network I/O.
/// </summary>
public sealed class SharpSnmpTransport : ISnmpTransport
{
    /// <inheritdoc />
    public Task<ISnmpMessage> GetResponseAsync(
        ISnmpMessage request,
        IPEndPoint endpoint,
        int timeoutMs,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(endpoint);
        // The token only stops the work if it is cancelled before the task starts. Once started,
        // the blocking call ends only with a response or after timeoutMs.
        return Task.Run(() => request.GetResponse(timeoutMs, endpoint), ct);
    }

    /// <inheritdoc />
    public Task<ReportMessage> DiscoverAsync(
        Discovery discovery,
        IPEndPoint endpoint,
        int timeoutMs,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(discovery);
        ArgumentNullException.ThrowIfNull(endpoint);
        // This follows the same pattern as GetResponseAsync, but the reply comes back as a
        // ReportMessage.
        return Task.Run(() => discovery.GetResponse(timeoutMs, endpoint), ct);
    }
}
