namespace TelvoMex.Core.Probing;

/// <summary>
/// Receives copies of the probe packets an executor puts on the wire and the replies it
/// accepts, for diagnostic capture. Only real probes and matched replies are recorded.
/// </summary>
public interface IPacketRecorder
{
    /// <summary>Records a packet this process sent.</summary>
    void RecordSent(ReadOnlySpan<byte> data, DateTimeOffset timestamp);

    /// <summary>Records a packet this process received and accepted as a reply.</summary>
    void RecordReceived(ReadOnlySpan<byte> data, DateTimeOffset timestamp);
}
