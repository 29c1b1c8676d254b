namespace TelvoMex.Core.Dns;

/// <summary>
/// The verdict of one lookup: an answer, no record, a resolver that could not be asked, or a
/// lookup airgap mode never let out.
/// </summary>
public enum DnsLookupStatus
{
    /// <summary>The resolver answered with an address set.</summary>
    Resolved,

    /// <summary>The resolver answered that the name has no record.</summary>
    NotFound,

    /// <summary>The resolver could not be asked, or failed while answering.</summary>
    Failed,

    /// <summary>No lookup was attempted: airgap mode blocks in-app DNS.</summary>
    BlockedByAirgap,
}
