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
        TransportGone
    }
}
