using System;

namespace TelvoMex.Core.PathAnalysis;

/// <summary>What the reply TTL tells us -- the hop count of the return path, not the forward one.</summary>
public enum ReturnPathOutcome
{
    /// <summary>No echo reply, or a stub transport that read no reply TTL. Show nothing.</summary>
    NotObserved,

    /// <summary>The remote node's initial TTL was one we recognise, which gives us a return count.</summary>
    Inferred,

    /// <summary>Replied, but at a TTL no sensible return path produces. Show the fact, not a number.</summary>
    Ambiguous
}

/// <summary>
/// Estimated reply path length.
///
/// The result is a hop *count*, and all we can ever say is that it is the count we inferred.
/// It must never be read back as a distance.
/// </summary>
public readonly record struct ReturnPathEstimate(
    ReturnPathOutcome Outcome,
    int? ReturnHops,
    int? AssumedInitialTtl,
    bool IsAsymmetric)
{
    /// <summary>
    /// Shared instances carry no hop count or initial TTL, so a consumer has no number to display.
    /// </summary>
    public static readonly ReturnPathEstimate NotObserved =
        new(ReturnPathOutcome.NotObserved, null, null, IsAsymmetric: false);

    public static readonly ReturnPathEstimate Ambiguous =
        new(ReturnPathOutcome.Ambiguous, null, null, IsAsymmetric: false);
}

/// <summary>
/// Turns an observed reply TTL into a return path estimate.
/// </summary>
public static class ReturnPathPolicy
{
    /// <summary>
    /// Initial TTLs a real host (or a gateway answering for one) sends with.
    /// Public so the tests state the *whole* policy rather than asserting their own arithmetic
    /// back at the code.
    /// </summary>
    public static readonly int[] RecognisedInitialTtls = { 64, 128, 255 };

    /// <summary>
    /// No return path is anywhere near this long.
    ///
    /// A candidate initial TTL that would imply a longer return path is skipped; when no
    /// candidate is left, the reply is Ambiguous rather than a number.
    /// </summary>
    public const int MaxPlausibleReturnHops = 32;

    /// <summary>
    /// How close the inferred return path must sit to the forward one before we stop marking it.
    ///
    /// 2 covers bufferbloat and ordinary queueing. A path that genuinely changes between
    /// forward and return goes unremarked unless it moves the count by more than this.
    /// </summary>
    public const int AsymmetryToleranceHops = 2;

    /// <summary>
    /// Estimates the return path from the TTL an echo reply arrived with.
    ///
    /// The first recognised initial TTL at or above the reply TTL that yields a plausible
    /// return count wins. The count is the remote node's view, since we never observe what
    /// the reply crossed on the way home.
    /// </summary>
    public static ReturnPathEstimate Estimate(int? replyTtl, int forwardHops)
    {
        // Null, zero or negative reply TTLs all count as unobserved. The pattern also binds the
        // value as a plain int.
        if (replyTtl is not (> 0 and var reply))
            return ReturnPathEstimate.NotObserved;

        // Ascending order makes the smallest recognised initial TTL win. Reply 120 skips 64 and
        // gives 128 - 120 = 8 hops.
        foreach (var initial in RecognisedInitialTtls)
        {
            // A reply above this initial TTL would give a negative count.
            if (reply > initial)
                continue;

            var returnHops = initial - reply;

            // Reply 90 gives 38 from 128 and 165 from 255. Both are skipped, so the result is
            // Ambiguous.
            if (returnHops > MaxPlausibleReturnHops)
                continue;

            // A reply that lost no TTL at all cannot come from a node more than one hop away.
            if (returnHops == 0 && forwardHops > 1)
                return ReturnPathEstimate.Ambiguous;

            // Forward 6 and return 9 differ by 3, which exceeds 2 and marks the path asymmetric.
            // Return 8 does not.
            var isAsymmetric = Math.Abs(forwardHops - returnHops) > AsymmetryToleranceHops;
            return new ReturnPathEstimate(ReturnPathOutcome.Inferred, returnHops, initial, isAsymmetric);
        }

        // Reached when every candidate is below the reply or too far away, e.g. reply 200 gives
        // 255 - 200 = 55.
        return ReturnPathEstimate.Ambiguous;
    }
}
