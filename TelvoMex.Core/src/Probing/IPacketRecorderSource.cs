namespace TelvoMex.Core.Probing;

/// <summary>
/// Hands out a packet recorder when one is wanted, so recording starts only once an executor
/// that records is actually selected.
/// </summary>
public interface IPacketRecorderSource
{
    /// <summary>
    /// Starts recording if it has not started yet and returns the recorder, or <c>null</c> when no
    /// recording is possible on this host.
    /// </summary>
    IPacketRecorder? BeginRecording();
}
