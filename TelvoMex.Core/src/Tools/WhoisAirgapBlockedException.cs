namespace TelvoMex.Core.Tools;

/// <summary>
/// Thrown by <see cref="WhoisClient.LookupAsync"/> when airgap mode is on: the lookup would
/// publish its query to a public WHOIS server, so it is refused before any connection is made.
/// </summary>
public sealed class WhoisAirgapBlockedException : InvalidOperationException
{
    public WhoisAirgapBlockedException()
        : base("No WHOIS lookup was made: airgap mode blocks external enrichment, so no request left the machine.")
    {
    }
}
