namespace TelvoMex.Core.Lifecycle;

/// <summary>The application-owned ledger: every capture that begins modifying a remote host or link enters it, and
/// shutdown drains it to empty — requesting each entry's own removal and waiting on its report — before the process
/// may exit. <see cref="HasOpenEntries"/> answers whether a teardown is still in flight.</summary>
public sealed class RemoteStateLedger : IRemoteStateLedger
{
    /// <summary>What draining waits past an entry's removal budget before it resolves as <c>Unconfirmed</c> — time for
    /// the report to be written after the budget expires, so a teardown that needed its whole budget still shows
    /// through as itself rather than losing the race to the fallback's own timer.</summary>
    public static readonly TimeSpan DrainSlack = TimeSpan.FromSeconds(5);

    private readonly object _gate = new();
    private readonly List<RemoteStateEntry> _open = new();
    /// <summary>
    /// Only ever set to true. Once a drain starts, every later Open throws.
    /// </summary>
    private bool _draining;

    public bool HasOpenEntries
    {
        get
        {
            lock (_gate) return _open.Count > 0;
        }
    }

    public bool IsDraining
    {
        get
        {
            lock (_gate) return _draining;
        }
    }

    /// <summary>Record a capture that has begun modifying <paramref name="subject"/>. Refused from the moment a drain
    /// begins.</summary>
    /// <param name="manualCleanup">What the operator must do by hand if the tool can get no further.</param>
    public RemoteStateEntry Open(string subject, string description, Action requestRemoval, TimeSpan removalBudget,
        IReadOnlyList<string> manualCleanup)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(subject);
        ArgumentException.ThrowIfNullOrWhiteSpace(description);
        ArgumentNullException.ThrowIfNull(requestRemoval);
        ArgumentNullException.ThrowIfNull(manualCleanup);

        lock (_gate)
        {
            // This is checked under the same lock that sets the flag. An entry is either added
            // before the drain's first snapshot or refused.
            if (_draining) throw new RemoteStateLedgerDrainingException(subject);

            var entry = new RemoteStateEntry(subject, description, requestRemoval, removalBudget,
                manualCleanup, Forget);
            _open.Add(entry);
            return entry;
        }
    }

    public IReadOnlyList<RemoteStateEntry> Snapshot()
    {
        lock (_gate) return _open.ToList();
    }

    /// <summary>
    /// Called from Settle on whichever thread settles the entry, hence the lock.
    /// </summary>
    private void Forget(RemoteStateEntry entry)
    {
        lock (_gate) _open.Remove(entry);
    }

    /// <summary>Shutdown's removal pass: request every open entry's own removal and collect its report, snapshot by
    /// snapshot, until the ledger is empty. Entries left open past their budget plus <see cref="DrainSlack"/> resolve
    /// as Unconfirmed rather than wedging exit. Returns the whole-shutdown report.</summary>
    public async Task<RemoteStateDrainReport> DrainAsync(IProgress<string>? progress, CancellationToken ct)
    {
        // Set before the first snapshot, so nothing can be opened after the snapshot is taken.
        lock (_gate) _draining = true;

        var outcomes = new List<RemoteStateOutcome>();
        var current = Snapshot();
        // Every awaited entry ends up settled and forgotten, so re-snapshotting terminates once
        // the ledger is empty.
        while (current.Count > 0)
        {
            foreach (var entry in current)
            {
                // Cancelling abandons the drain with no report, leaving the remaining entries
                // open.
                ct.ThrowIfCancellationRequested();
                progress?.Report("Removing " + entry.Description + "…");
                try
                {
                    entry.RequestRemoval();
                }
                catch (Exception)
                {
                    // The owner is shutting down concurrently; an entry it never settles is resolved Unconfirmed by the
                    // bound below.
                }

                // For example, a 30 s budget waits up to 35 s before falling back.
                var bound = entry.RemovalBudget + DrainSlack;
                try
                {
                    // Entries that settled before being reached complete immediately here.
                    // Cancellation via ct propagates rather than being caught.
                    outcomes.Add(await entry.Completion.WaitAsync(bound, ct));
                }
                catch (TimeoutException)
                {
                    // This is a no-op if the owner settled in the meantime, so the awaited
                    // Completion then carries the real outcome.
                    entry.Unconfirmed(
                        $"teardown did not report within {bound.TotalSeconds:F0} s of exit");
                    outcomes.Add(await entry.Completion);
                }
            }

            current = Snapshot();
        }

        return new RemoteStateDrainReport(outcomes);
    }
}
