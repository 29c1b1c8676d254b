namespace TelvoMex.Core.Tools;

/// <summary>
/// What the traffic generator sends: to which target, at what rate, for how long, in packets of
/// which size, and whether they may be fragmented.
/// </summary>
public sealed record TrafficGenConfig
{
    /// <summary>Host name or address the traffic goes to.</summary>
    public string Target { get; init; } = "";

    /// <summary>Send rate in megabits per second.</summary>
    public double TargetRateMbps { get; init; }

    /// <summary>How long to send, in seconds.</summary>
    public int DurationSeconds { get; init; }

    /// <summary>Payload size of each packet in bytes.</summary>
    public int PacketSize { get; init; }

    /// <summary>Sets the IP Don't Fragment flag on every packet.</summary>
    public bool DontFragment { get; init; }
}
