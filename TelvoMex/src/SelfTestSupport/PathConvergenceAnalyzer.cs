using System;
using System.Collections.Generic;

namespace TelvoMex.App.SelfTestSupport
{
    // ─────────────────────────────────────────────────────────────────────────────
    // PathConvergenceAnalyzer — pure set-analysis of two trace router-chains
    // (BUILD-PATHS-TO-TARGET S3)
    //
    // Two chains converge when probing toward a shared target eventually hops
    // through a device both have in common. This class answers — without any
    // network access, so it is fully unit-testable — three questions about a pair
    // of chains:
    //
    //   • SharedPrefixLength   — how many leading hops the chains have in common
    //   • DivergenceTtl        — the 1-based TTL at which they part ways ("they
    //                            hop together for N hops then split")
    //   • HasAsymmetricTimeout — a hop one chain could name but the other left
    //                            as a "  *  " timeout (GROUND TRUTH addendum 6 —
    //                            "A hop may appear on A's path but never on B's
    //                            due to ICMP drop. Mark as asymmetric hop.")
    //
    // Entries are canonical IP text ("x.x.x.x") or null for a timeout; hostname
    // lookups must have been stripped already (EntryLabel.CanonicalKey).
    // ─────────────────────────────────────────────────────────────────────────────
    internal static class PathConvergenceAnalyzer
    {
        /// <summary>
        /// How many leading hops of two chains are identical. A null (timeout)
        /// entry on either side counts as matching — a blind MPLS-fabric hop
        /// cannot be told apart from the device the other chain names there.
        /// </summary>
        public static int SharedPrefixLength(IReadOnlyList<string?> a, IReadOnlyList<string?> b)
        {
            // A null list is a caller error here, unlike HasAsymmetricTimeout, which answers false
            // for a null list instead of throwing.
            if (a == null) throw new ArgumentNullException(nameof(a));
            if (b == null) throw new ArgumentNullException(nameof(b));

            // Only the shorter chain's width is compared, so chains of 5 and 8 hops that agree on
            // all 5 give 5, and an empty chain always gives 0.
            int n = Math.Min(a.Count, b.Count);
            int shared = 0;
            for (int i = 0; i < n; i++)
            {
                string? x = a[i];
                string? y = b[i];

                if (x == null || y == null)
                {
                    shared++;
                    continue;
                }

                // Case-insensitive, so text differing only in letter case still matches; the first
                // real mismatch ends the prefix for good.
                if (!string.Equals(x, y, StringComparison.OrdinalIgnoreCase))
                    break;

                shared++;
            }
            return shared;
        }

        /// <summary>
        /// The 1-based TTL at which the two chains first differ, or null when the
        /// common prefix consumes the entire shorter chain (no divergence). A
        /// timeout on either side counts as matching, per SharedPrefixLength.
        /// </summary>
        public static int? DivergenceTtl(IReadOnlyList<string?> a, IReadOnlyList<string?> b)
        {
            if (a == null) throw new ArgumentNullException(nameof(a));
            if (b == null) throw new ArgumentNullException(nameof(b));

            // This uses the same matching rule as SharedPrefixLength, so when a mismatch exists
            // the result is SharedPrefixLength + 1; for ["a", "b"] against ["a", "c"] that is TTL
            // 2.
            int n = Math.Min(a.Count, b.Count);
            for (int i = 0; i < n; i++)
            {
                string? x = a[i];
                string? y = b[i];

                bool match = x == null || y == null
                    || string.Equals(x, y, StringComparison.OrdinalIgnoreCase);
                if (!match)
                    return i + 1;
            }
            // Null also covers an empty chain and one chain being a strict prefix of the other, so
            // "no divergence" does not mean the chains have equal length.
            return null;
        }

        /// <summary>
        /// True when at least one hop within the common TTL range reads as a
        /// device on one chain but a timeout on the other. Addendum 6: "A hop may
        /// appear on A's path but never on B's path due to ICMP drop. Mark as
        /// asymmetric hop." The comparison covers only the shorter chain's width —
        /// beyond that, one chain simply stopped probing and there is nothing to
        /// drop.
        /// </summary>
        public static bool HasAsymmetricTimeout(IReadOnlyList<string?> a, IReadOnlyList<string?> b)
        {
            // Null input is treated as "nothing to compare" rather than thrown on, so this never
            // raises for missing chains.
            if (a == null || b == null)
                return false;

            int n = Math.Min(a.Count, b.Count);
            for (int i = 0; i < n; i++)
            {
                bool aTimedOut = a[i] == null;
                bool bTimedOut = b[i] == null;

                // Only a device against a timeout counts; two timeouts at the same TTL, or two
                // different devices, are not asymmetric.
                if (aTimedOut != bTimedOut)
                    return true;
            }
            return false;
        }
    }
}
