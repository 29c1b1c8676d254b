namespace TelvoMex.Core.Lifecycle;

/// <summary>The whole shutdown, as data: the outcome of every entry that was drained. Any outcome other than
/// <c>Removed</c> is something the operator has to act on, and <see cref="AllRemoved"/> says whether there is none.</summary>
public sealed record RemoteStateDrainReport(IReadOnlyList<RemoteStateOutcome> Outcomes)
{
    /// <summary>
    /// All is true over no outcomes, so an empty report counts as fully removed.
    /// </summary>
    public bool AllRemoved => Outcomes.All(o => o.Status == RemoteStateStatus.Removed);

    public IReadOnlyList<RemoteStateOutcome> Stranded => Outcomes.Where(o => o.Status != RemoteStateStatus.Removed).ToList();
}
