using System.Collections.Generic;
using System.Linq;

namespace TelvoMex.App.CommandLine
{
    // ─────────────────────────────────────────────────────────────────────────────
    // CliFlag — one row of the command-line contract (CONSISTENCY-RULES CLI-H)
    //
    // The table RC-0 froze in CLI-SPEC.md §3 and that CliArgumentParser.cs,
    // UsageText.cs, VersionText.cs, AboutText.cs and SelfTestHarness.cs each
    // rebuilt as a private copy ("No shared flag table — each reads the same
    // five rows"). S0-1 (docs/reconciliation/S0-cli-contract.md §5.1) joins that
    // agreement: every consumer reads CliFlagTable, none re-defines a flag.
    //
    // A record with a jagged string[] instead of one delimited string, because
    // §3 is a table of genuinely jagged tuples — 0..N aliases and 0..N help
    // lines per row — and the existing code's own answer, the 0x1E-joined
    // HelpBlock, is what this type deletes.
    //
    // Record equality on a string[] member is reference equality, exactly as on
    // the record ResetRouteHistoryRequest already carries a string[]. Nothing
    // compares two CliFlag values; the jagged arrays exist to be read.
    // ─────────────────────────────────────────────────────────────────────────────
    internal sealed record CliFlag(
        string   Primary,
        string[] Aliases,
        CliArity Arity,
        CliCategory Category,
        string ValuePlaceholder,
        string[] HelpLines)
    {
        /// <summary>Every token that presents this flag, primary first.</summary>
        public IEnumerable<string> AllNames
        {
            // An iterator, so every read walks Primary then Aliases afresh; callers such as
            // BuildIndex and HelpSignature each pay for their own pass.
            get
            {
                yield return Primary;
                foreach (string alias in Aliases)
                    yield return alias;
            }
        }

        /// <summary>True when this flag consumes the following token.</summary>
        public bool TakesValue => Arity != CliArity.None;

        /// <summary>
        /// The token stream exactly as it should appear in --help. An absent
        /// placeholder renders the bare name list, so the ten-odd flags that
        /// carry no value do not all end in a trailing space.
        /// </summary>
        public string HelpSignature =>
            string.IsNullOrEmpty(ValuePlaceholder)
                ? string.Join(", ", AllNames)
                : string.Join(", ", AllNames) + " " + ValuePlaceholder;
    }
}
