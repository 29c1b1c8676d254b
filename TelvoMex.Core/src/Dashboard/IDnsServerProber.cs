using System.Net;

namespace TelvoMex.Core.Dashboard;

/// <summary>
/// Checks whether a DNS server answers a query, and how fast.
/// </summary>
public interface IDnsServerProber
{
    /// <summary>
    /// Sends one query to <paramref name="server"/> and reports the verdict within
    /// <paramref name="timeoutMs"/>.
    /// </summary>
    Task<DnsServerProbeResult> ProbeAsync(IPAddress server, int timeoutMs, CancellationToken ct);
}
