namespace TelvoMex.App;

/// <summary>
/// What a self-test may do when it goes red.
/// </summary>
/// <remarks>
/// <para><b>The ladder.</b> Matching an OPEN known flake earns exactly one re-run,
/// stating the match in the log; FIX-DEPLOYED demands the run id be recorded on the
/// tracking issue before any re-run; RETIRED earns none — by then the mechanism is
/// gone and a red means something real returned. A red that matches no registry
/// entry earns none either, so every unexplained failure stays red.</para>
/// </remarks>
public static class FlakeRerunPolicy
{
    /// <summary>
    /// What a red on a matched known flake buys, as one sentence for the run log.
    /// The text IS the policy's readable form, so `Describe(null)` states the refusal
    /// — a turn on which no registry entry matched earns no re-run.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">A status with no stated behaviour.</exception>
    public static string Describe(FlakeStatus? status) => status switch
    {
        FlakeStatus.Open => "matches an Open known flake — may be re-run ONCE, stating the match; a second red is a real failure",
        FlakeStatus.FixDeployed => "matches a FixDeployed known flake — the fix is incomplete: record the run id on the tracking issue before any re-run",
        FlakeStatus.Retired => "matches a Retired known flake — the mechanism is gone, so this is a REAL regression: investigate, do not re-run",
        null => "matches no known flake — a real failure: investigate, do not re-run",
        _ => throw new ArgumentOutOfRangeException(nameof(status), status, "unknown flake status"),
    };

    /// <summary>
    /// True only for an Open match. A <see cref="FlakeStatus.Retired"/> match means
    /// something real came back.
    /// </summary>
    public static bool LicensesOneRerun(FlakeStatus? status)
        => status == FlakeStatus.Open;
}
/// <summary>
/// One entry of the known self-test flake registry.
/// </summary>
public sealed record KnownSelftestFlake(
    string Id,
    string TrackingIssue,
    FlakeStatus Status,
    string VictimPhase,
    string SignatureFragment,
    string Lanes,
    string Mechanism,
    string Disposition)
{
}
/// <summary>
/// The victim-named registry of known self-test flakes.
/// </summary>
/// <remarks>
/// A failed result matches an entry only when it names the entry's phase and its
/// captured detail contains the entry's <c>SignatureFragment</c>.
/// </remarks>
public static class SelfTestFlakeRegistry
{
    /// <summary>Every known selftest flake, in the order the triage matcher tries them.</summary>
    public static readonly IReadOnlyList<KnownSelftestFlake> All = new[]
    {
        new KnownSelftestFlake(
            Id: "iperf-bidir-interop-client-reports-zero-received",
            TrackingIssue: "#645",
            Status: FlakeStatus.Open,
            VictimPhase: "iPerf Bidir Interop — real iperf3 --bidir client → TelvoMex server",
            SignatureFragment: "real iperf3 client reports 0 bytes received",
            Lanes: "Selftest (Windows elevated) on GitHub-hosted windows-latest: "
                + "runs 33924019381 (at 89521b9) and 33952188761; 22 of the 24 most "
                + "recent lanes green on this phase.",
            Mechanism: "Not yet reproduced. The real iperf3 client exits 0 and its own "
                + "JSON reports sum_received.bytes == 0 for the forward direction while "
                + "sum_sent is nonzero. v1.13.0's #375 mechanism (EXCHANGE_RESULTS held "
                + "hostage by the write task; lump-sum summary) was fixed and proven "
                + "against real iperf 3.21 in both roles, so this is a new shape — a "
                + "starved sender on a hosted runner, or the client's results exchange "
                + "racing the server's snapshot, are hypotheses, not findings. 20 consecutive "
                + "local runs of the same pairing (iperf 3.21 -> TelvoMex --iperf-server, "
                + "Windows 11, 2026-09-05) did not reproduce it: 20 exit 0, forward "
                + "sum_received nonzero in all 20. One observation, recorded on the issue and "
                + "not read as a cause: the forward direction moved ~70 MB per 2 s run "
                + "against ~6 GB reverse.",
            Disposition: "Registered so the re-run-once policy has somewhere to read. "
                + "Every occurrence goes on #645 with run and job ids; product code does "
                + "not move until the report is reproduced (#416 — a fix for a mechanism "
                + "nobody has seen is a guess).")
        {
        },
    };
    /// <summary>
    /// The known flake a failed result classifies as, or <c>null</c>.
    /// </summary>
    /// <remarks>
    /// <c>null</c> is the refusal: an unrecognised failure earns NO automatic re-run,
    /// so every unexplained red stays red.
    /// </remarks>
    public static KnownSelftestFlake Match(SelfTest.TestResult result)
        => Match(All, result);

    /// <inheritdoc cref="Match(SelfTest.TestResult)"/>
    /// <remarks>
    /// The registry is a parameter only so the matcher can be tested without a
    /// hardware lane: the live <c>All</c> stays free to reflect reality.
    /// </remarks>
    internal static KnownSelftestFlake? Match(IReadOnlyList<KnownSelftestFlake> registry, SelfTest.TestResult result)
    {
        // Only a Failed verdict can match. A Skipped phase also counts as green, so neither it nor
        // a Passed one may be offered a re-run, and both fall out before the registry is read.
        if (result.Verdict != SelfTest.PhaseVerdict.Failed)
        {
            return null;
        }
        // Entries are tried in list order and the first match wins, so when two entries could both
        // match, their position decides which status, and so which re-run answer, applies.
        foreach (var flake in registry)
        {
            // Both tests are ordinal and case-sensitive: the phase name must equal the registry
            // text exactly, dashes and arrows included, and the fragment must appear verbatim in
            // the detail. A blank fragment is passed over, as it would be found in any detail and
            // turn every failure of that phase into a match.
            if (string.Equals(flake.VictimPhase, result.Name, StringComparison.Ordinal)
                && !string.IsNullOrWhiteSpace(flake.SignatureFragment)
                && result.Detail.Contains(flake.SignatureFragment, StringComparison.Ordinal))
            {
                return flake;
            }
        }
        // No entry matched; the policy reads this null as a refusal, so the red stays red with no
        // re-run.
        return null;
    }
}
