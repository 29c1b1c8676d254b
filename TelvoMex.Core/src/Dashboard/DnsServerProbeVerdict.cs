namespace TelvoMex.Core.Dashboard;

/// <summary>
/// What one DNS-service probe found.
/// </summary>
public enum DnsServerProbeVerdict
{
    /// <summary>The server replied within the deadline.</summary>
    Answered,

    /// <summary>The query went out and no reply came back in time.</summary>
    NoAnswer,

    /// <summary>No query was sent, so nothing is known about the server.</summary>
    NotChecked,
}
