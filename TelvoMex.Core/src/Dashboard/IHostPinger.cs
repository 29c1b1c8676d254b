namespace TelvoMex.Core.Dashboard;

/// <summary>
/// Answers whether one host replies to a ping, for the dashboard's subnet sweep.
/// </summary>
public interface IHostPinger
{
    /// <summary>
    /// True when <paramref name="address"/> answered within <paramref name="timeoutMs"/>.
    /// </summary>
    Task<bool> IsAliveAsync(System.Net.IPAddress address, int timeoutMs, CancellationToken ct);
}
