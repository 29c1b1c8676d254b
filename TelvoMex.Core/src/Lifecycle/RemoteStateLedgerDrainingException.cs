namespace TelvoMex.Core.Lifecycle;

/// <summary>Refused because <see cref="RemoteStateLedger.DrainAsync"/> has begun: a capture that arrived in that window
/// would start on a host's link after the host was supposed to be untouched, and would then be invisible to anything
/// that has already finished checking.</summary>
public sealed class RemoteStateLedgerDrainingException : OperationCanceledException
{
    /// <summary>
    /// Derives from OperationCanceledException, so callers that already handle cancellation treat a
    /// refused capture as a cancelled one.
    /// </summary>
    public RemoteStateLedgerDrainingException(string subject)
        : base($"TelvoMex is exiting; no new capture may be placed on {subject}.")
    {
        Subject = subject;
    }

    public string Subject { get; }
}
