namespace TelvoMex.Core.Lifecycle;

/// <summary>The ledger of captures that have begun modifying a remote host or link, drained to empty at shutdown.
/// See <see cref="RemoteStateLedger"/>.</summary>
public interface IRemoteStateLedger
{
    /// <summary>Whether any teardown is still owed.</summary>
    bool HasOpenEntries { get; }

    /// <summary>Whether shutdown's drain has begun; from then on <see cref="Open"/> refuses.</summary>
    bool IsDraining { get; }

    /// <summary>Record a capture that has begun modifying <paramref name="subject"/>.</summary>
    /// <exception cref="RemoteStateLedgerDrainingException">A drain has begun.</exception>
    RemoteStateEntry Open(string subject, string description, Action requestRemoval, TimeSpan removalBudget,
        IReadOnlyList<string> manualCleanup);

    /// <summary>The entries open at this instant.</summary>
    IReadOnlyList<RemoteStateEntry> Snapshot();

    /// <summary>Request every open entry's removal and collect the outcomes until the ledger is empty.</summary>
    Task<RemoteStateDrainReport> DrainAsync(IProgress<string>? progress, CancellationToken ct);
}
