namespace TelvoMex.Core.Updates;

using System;

/// <summary>
/// Admits the link an update server offers before anything is fetched from it.
///
/// Anything the update service offers must be an HTTPS link on the release host, on the
/// default port, with no query string and no fragment.
/// </summary>
public static class ReleaseDownloadUrlPolicy
{
    /// <summary>The one origin the update service may direct a host to.</summary>
    public const string ReleaseHost = "download.norrodex.example";

    /// <summary>
    /// Parses the offered link and decides whether to fetch from it.
    /// </summary>
    /// <param name="url">The value the update server offered.</param>
    /// <param name="admitted">The parsed link. Set only when admission succeeded.</param>
    public static bool TryAdmit(string url, out Uri admitted)
    {
        admitted = null;

        if (string.IsNullOrWhiteSpace(url)) return false;
        // Relative links are refused, so a link can never resolve against some other base.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var target)) return false;

        // Nothing else is a release channel. A plain-HTTP link, a file: path or an FTP URL
        // must never be fetched, even from the offered host.
        if (target.Scheme != Uri.UriSchemeHttps) return false;

        // Anything the service offers must already sit on its own release host.
        if (!string.Equals(target.Host, ReleaseHost, StringComparison.OrdinalIgnoreCase)) return false;

        // Only the default HTTPS port is a release channel.
        if (!target.IsDefaultPort) return false;

        // A fragment or query on a release link is server-controlled state the updater never expects.
        if (!string.IsNullOrEmpty(target.Query) || !string.IsNullOrEmpty(target.Fragment)) return false;

        // The out value stays null on every refusal, so callers never see a partly vetted link.
        admitted = target;
        return true;
    }
}
