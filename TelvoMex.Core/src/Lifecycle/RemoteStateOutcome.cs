namespace TelvoMex.Core.Lifecycle;

/// <summary>
/// The outcome for one remote resource: which resource it is, what happened
/// to it, its status, any manual cleanup still needed, and why.
/// </summary>
public sealed record RemoteStateOutcome(
    string Subject,
    string Description,
    RemoteStateStatus Status,
    IReadOnlyList<string> ManualCleanup,
    string Reason);
