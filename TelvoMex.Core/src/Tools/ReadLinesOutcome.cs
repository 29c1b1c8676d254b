namespace TelvoMex.Core.Tools
{
    /// <summary>
    /// Why reading lines stopped; only PromptSeen means output ended normally.
    /// </summary>
    internal enum ReadLinesOutcome
    {
        PromptSeen,
        IdleTimeout,
        BudgetExpired,
        Cancelled,
        Aborted,
        TransportGone,

        /// <summary>The name the dump reader uses for <see cref="PromptSeen"/>: the output ran to the prompt.</summary>
        Completed = PromptSeen
    }
}
