namespace TelvoMex.Core.Lifecycle;

/// <summary>A capture that has begun modifying a remote host and therefore owes it back a verified removal.
/// Settle it with <see cref="Removed"/> or <see cref="LeftBehind(string)"/>; an entry that is disposed without anyone doing
/// either is not removed but <i>unknown</i>, and is reported as such. Disposing an already-settled entry is a no-op,
/// so a <c>using</c> block around a logical owner can never contradict the outcome reported on its behalf. Settles
/// exactly once; later calls are ignored.</summary>
public sealed class RemoteStateEntry : IDisposable
{
    /// <summary>
    /// Continuations run asynchronously, so a drain awaiting Completion never resumes inline on the
    /// owner's thread inside Settle.
    /// </summary>
    private readonly TaskCompletionSource<RemoteStateOutcome> _completion =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    private readonly Action _requestRemoval;
    private readonly Action<RemoteStateEntry> _onSettled;
    private int _removalRequested;
    private int _settled;

    internal RemoteStateEntry(string subject, string description, Action requestRemoval, TimeSpan removalBudget,
        IReadOnlyList<string> manualCleanup, Action<RemoteStateEntry> onSettled)
    {
        Subject = subject;
        Description = description;
        RemovalBudget = removalBudget;
        ManualCleanup = manualCleanup;
        _requestRemoval = requestRemoval;
        _onSettled = onSettled;
    }

    public string Subject { get; }
    public string Description { get; }

    /// <summary>How long the teardown is owed. <see cref="RemoteStateLedger.DrainAsync"/> waits this out — plus a fixed
    /// slack for the report to land — and resolves the entry to <see cref="RemoteStateStatus.Unconfirmed"/> past it,
    /// so a stalled teardown cannot wedge the application.</summary>
    public TimeSpan RemovalBudget { get; }

    /// <summary>What the operator must do by hand if the tool can get no further, recorded for reporting only.</summary>
    public IReadOnlyList<string> ManualCleanup { get; }

    public Task<RemoteStateOutcome> Completion => _completion.Task;

    public bool IsSettled => Volatile.Read(ref _settled) != 0;

    /// <summary>Ask the owner to return the artefact; idempotent, and only effective while the entry is open. The owner
    /// then reports the confirmed outcome through this same entry.</summary>
    public void RequestRemoval()
    {
        // The removal callback runs at most once, and never after the entry has settled.
        if (IsSettled || Interlocked.Exchange(ref _removalRequested, 1) != 0) return;
        try
        {
            // Only ObjectDisposedException is absorbed here; any other exception from the owner
            // reaches the caller.
            _requestRemoval();
        }
        catch (ObjectDisposedException)
        {
            // The owner has already begun disposing.
        }
    }

    public void Removed() => Settle(RemoteStateStatus.Removed, reason: null, null);

    /// <summary>The artefact could not be removed; <paramref name="reason"/> is reported as given, together with the
    /// entry's manual-cleanup steps.</summary>
    public void LeftBehind(string reason) => Settle(RemoteStateStatus.LeftBehind, reason, null);

    /// <summary>As <see cref="LeftBehind(string)"/>, replacing the entry's standing manual-cleanup steps with the
    /// residue this attempt actually left.</summary>
    public void LeftBehind(string reason, IReadOnlyList<string> manualCleanup)
    {
        // Checked before settling, so a null list throws and leaves the entry open.
        ArgumentNullException.ThrowIfNull(manualCleanup);
        Settle(RemoteStateStatus.LeftBehind, reason, manualCleanup);
    }

    /// <summary>No outcome was reported for the artefact: the host's state is not known to be clean, and whoever
    /// deploys next must not assume it is.</summary>
    internal void Unconfirmed(string reason) => Settle(RemoteStateStatus.Unconfirmed, reason, null);

    /// <inheritdoc/>
    public void Dispose() => Unconfirmed(
        "the run ended without reporting whether its teardown completed");

    private void Settle(RemoteStateStatus status, string? reason, IReadOnlyList<string>? manualCleanup)
    {
        // The first outcome wins. Later Removed, LeftBehind, Unconfirmed or Dispose calls do
        // nothing.
        if (Interlocked.Exchange(ref _settled, 1) != 0) return;
        // The entry leaves the ledger before Completion finishes. A drain that resumes and
        // re-snapshots therefore never sees it again.
        _onSettled(this);
        _completion.TrySetResult(new RemoteStateOutcome(
            Subject, Description, status, manualCleanup ?? ManualCleanup, reason));
    }
}
