namespace TelvoMex.Platform.Abstractions;

/// <summary>What an external-URL request did: the user-visible outcome must say when nothing
/// left the box — and say WHY.</summary>
public enum ExternalUrlRefusal
{
    /// <summary>No policy refusal (<see cref="ExternalUrlOutcome.HandedToOs"/> says whether the URL was
    /// handed to the OS handler, <see cref="ExternalUrlOutcome.Host"/> names the destination).</summary>
    None,

    /// <summary>Blank input — nothing to classify, nothing to open.</summary>
    Empty,

    /// <summary>Not an absolute URI (a bare word, a relative path).</summary>
    NotAbsolute,

    /// <summary>A parseable URI whose scheme is not http/https.</summary>
    SchemeNotWeb,

    /// <summary>An absolute http(s) URI naming a host the OS handler must never receive (the
    /// app's own code host) — the fence <see cref="ExternalUrlPolicy.ForbiddenHostSuffixes"/> names.</summary>
    HostForbidden,

    /// <summary>Manual mode — the host chose not to open it.</summary>
    ManualModeDeclined,

    /// <summary>The offline guard — the host has no network path, and its declines all read as one
    /// deliberate refusal.</summary>
    OfflineRefused,
}

/// <summary>
/// The result of handing a URL to the OS handler, with the reason it did not happen: a blank,
/// unparsable, or host-forbidden URI must NOT spawn a browser.
/// </summary>
public readonly record struct ExternalUrlOutcome(bool HandedToOs, ExternalUrlRefusal Refusal, string Host)
{
    /// <summary>A request the OS handler received — carries the URI's host for the operator's diagnostics.</summary>
    public static ExternalUrlOutcome Handed(string host) => new(true, ExternalUrlRefusal.None, host);

    /// <summary>A request an OPERATOR decline suppressed — manual mode / offline. Kept for the
    /// historical callers; a POLICY refusal says <see cref="Refused"/> instead.</summary>
    public static ExternalUrlOutcome NotHanded(string host) => new(false, ExternalUrlRefusal.None, host);

    /// <summary>A request refused for a named reason — the URL was never handed to the OS handler.</summary>
    public static ExternalUrlOutcome Refused(ExternalUrlRefusal refusal, string host) => new(false, refusal, host);
}
