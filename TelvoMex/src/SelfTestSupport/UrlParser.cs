namespace TelvoMex.App;

/// <summary>
/// Pulls the host and port out of whatever a user types or pastes as a target: a URL with or
/// without scheme, <c>host:port</c>, a bracketed or bare IPv6 literal, with user info, path, query
/// or fragment attached.
/// </summary>
public static class UrlParser
{
    /// <summary>Ports implied by a scheme when the input names none.</summary>
    private static readonly Dictionary<string, int> DefaultPorts = new(StringComparer.OrdinalIgnoreCase)
    {
        ["http"] = 80, ["https"] = 443, ["ftp"] = 21, ["ssh"] = 22, ["sftp"] = 22, ["telnet"] = 23,
        ["smtp"] = 25, ["dns"] = 53, ["ldap"] = 389, ["ldaps"] = 636, ["rdp"] = 3389, ["snmp"] = 161,
    };

    /// <summary>
    /// Splits <paramref name="input"/> into host, scheme (lower case, null when none was given) and
    /// port (the explicit one, else the scheme's default, else null). The host keeps its spelling and
    /// loses IPv6 brackets; empty input gives an empty host. A port that is not 1–65535 is dropped.
    /// </summary>
    public static (string Host, string? Scheme, int? Port) Parse(string? input)
    {
        var text = (input ?? string.Empty).Trim();
        if (text.Length == 0)
            return (string.Empty, null, null);

        string? scheme = null;
        var schemeEnd = text.IndexOf("://", StringComparison.Ordinal);
        if (schemeEnd > 0 && IsSchemeName(text.AsSpan(0, schemeEnd)))
        {
            scheme = text[..schemeEnd].ToLowerInvariant();
            text = text[(schemeEnd + 3)..];
        }

        // The authority ends at the first path, query or fragment delimiter.
        var authorityEnd = text.IndexOfAny(['/', '?', '#']);
        var authority = authorityEnd >= 0 ? text[..authorityEnd] : text;

        // User info ("user:pass@") comes before the host; its colon is not a port separator.
        var at = authority.LastIndexOf('@');
        if (at >= 0)
            authority = authority[(at + 1)..];

        string host;
        string? portText = null;
        if (authority.StartsWith('['))
        {
            var close = authority.IndexOf(']');
            host = close > 0 ? authority[1..close] : authority.TrimStart('[');
            if (close > 0 && close + 1 < authority.Length && authority[close + 1] == ':')
                portText = authority[(close + 2)..];
        }
        else if (authority.Count(c => c == ':') > 1)
        {
            // A bare IPv6 literal: its colons are part of the address, so no port can be named.
            host = authority;
        }
        else
        {
            var colon = authority.IndexOf(':');
            host = colon >= 0 ? authority[..colon] : authority;
            if (colon >= 0)
                portText = authority[(colon + 1)..];
        }

        int? port = null;
        if (portText is not null)
        {
            if (int.TryParse(portText, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var p)
                && p is >= 1 and <= 65535)
                port = p;
        }
        else if (scheme is not null && DefaultPorts.TryGetValue(scheme, out var implied))
        {
            port = implied;
        }

        return (host, scheme, port);
    }

    private static bool IsSchemeName(ReadOnlySpan<char> name)
    {
        if (!char.IsAsciiLetter(name[0])) return false;
        foreach (var c in name)
        {
            if (!char.IsAsciiLetterOrDigit(c) && c is not ('+' or '-' or '.')) return false;
        }
        return true;
    }
}
