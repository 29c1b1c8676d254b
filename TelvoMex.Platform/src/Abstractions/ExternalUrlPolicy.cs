using System;
using System.Diagnostics.CodeAnalysis;

namespace TelvoMex.Platform.Abstractions;

/// <summary>
/// The pure policy for which URLs the OS handler may open: absolute http(s) to a host that is not
/// on the forbidden list. No Avalonia, no OS handler: unit-testable.
/// </summary>
public static class ExternalUrlPolicy
{
    /// <summary>Hosts the policy never hands to the OS handler: the app's own code host.</summary>
    public static readonly string[] ForbiddenHostSuffixes = ["github.com", "github.io", "githubusercontent.com"];

    /// <summary>
    /// Classifies whether <paramref name="url"/> may be opened as an external link, and — when the
    /// answer is yes — hands back the one parse the decision came from.
    /// </summary>
    /// <remarks>
    /// <para><paramref name="accepted"/> is the OS floor's half of the copy contract: the copy
    /// runs from a parse the POLICY produced, never one the caller re-derived with weaker rules.</para>
    /// </remarks>
    public static ExternalUrlRefusal Evaluate(string url, out Uri? accepted)
    {
        // Set first, so every refusal path leaves accepted null.
        accepted = null;
        if (string.IsNullOrWhiteSpace(url))
        {
            return ExternalUrlRefusal.Empty;
        }

        // Not every non-web string fails here; a rooted path can parse as a file URI, which the
        // scheme check then refuses.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var absolute))
        {
            return ExternalUrlRefusal.NotAbsolute;
        }

        if (absolute.Scheme != Uri.UriSchemeHttp && absolute.Scheme != Uri.UriSchemeHttps)
        {
            return ExternalUrlRefusal.SchemeNotWeb;
        }

        // Checked after the scheme test, so only http(s) URIs with a host reach it.
        if (IsForbiddenHost(absolute))
        {
            return ExternalUrlRefusal.HostForbidden;
        }

        accepted = absolute;
        return ExternalUrlRefusal.None;
    }

    /// <summary>The acceptance predicate as a TRUE/FALSE function — shared with the fence test, so
    /// the production policy and the policy the tests pin can never be two different things.</summary>
    /// <returns><see langword="true"/> when <paramref name="url"/> is acceptable; otherwise
    /// <see langword="false"/>, and then <paramref name="accepted"/> is <see langword="null"/> — no
    /// <c>[MaybeNullWhen]</c> hint, so the flag is NOT trusted as an accepted-parse guard at the call site.</returns>
    public static bool TryAccept(string url, out Uri? accepted) => Evaluate(url, out accepted) == ExternalUrlRefusal.None;

    /// <summary>Returns whether <paramref name="url"/> may be opened as an external link.</summary>
    public static bool IsAcceptable(string url) => TryAccept(url, out _);

    /// <summary>Returns whether the URL's host is one the policy never hands to the OS handler.</summary>
    /// <remarks>
    /// <para>«Subdomain» is read like the «file under a directory» test (the repo's standard): the
    /// host EITHER matches a forbidden suffix exactly OR ends with «.»&lt;suffix&gt;. A bare ends-with
    /// would refuse «notgithub.com» (the same root-containment error). An ABSOLUTE host
    /// (RFC 3986 §3.2.2) such as «github.com.» is the SAME host on the wire as «github.com», so the
    /// trailing dot is stripped before the comparison (<see cref="NormalizedHost"/>).</para>
    /// </remarks>
    public static bool IsForbiddenHost(Uri uri)
    {
        var host = NormalizedHost(uri);
        foreach (var suffix in ForbiddenHostSuffixes)
        {
            // "api.github.com" matches by the dot rule; the host is already lower-cased, so
            // ordinal comparison is enough.
            if (host == suffix || host.EndsWith("." + suffix, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>The host in its reachable DNS spelling: «Uri.IdnHost» lower-cased, and an
    /// ABSOLUTE host (RFC 3986 §3.2.2) without its trailing dot.</summary>
    public static string NormalizedHost(Uri uri)
    {
        // IdnHost gives the ASCII (punycode) form, so a Unicode spelling is compared as it
        // resolves. "GitHub.COM." becomes "github.com".
        var host = uri.IdnHost.ToLowerInvariant();
        // Only one trailing dot is removed.
        return host.EndsWith('.') ? host[..^1] : host;
    }
}
