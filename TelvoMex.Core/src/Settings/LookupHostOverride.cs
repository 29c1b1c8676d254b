using System.Net;

namespace TelvoMex.Core.Settings;

/// <summary>
/// The one setting that points every public lookup service — WHOIS (<c>whois.iana.org</c> and its
/// referrals, TCP 43), ip-api.com (HTTP), RIPEstat (HTTP) and Team Cymru's TXT records (DNS over
/// UDP to 8.8.8.8) — at a single stand-in: the environment variable
/// <c>TELVOMEX_LOOKUP_HOST</c>, as <c>host:port</c> (e.g. <c>127.0.0.1:4343</c>). WHOIS and HTTP
/// then use that TCP port and DNS that UDP port. Unset, each client uses its public server.
/// </summary>
/// <remarks>
/// Read on every call, so a change to the process environment is seen by the next client built.
/// A value that is set but not a <c>host:port</c> is refused with an exception rather than read as
/// unset, so a typo never sends a query to the public servers.
/// </remarks>
public static class LookupHostOverride
{
    /// <summary>The environment variable's name.</summary>
    public const string VariableName = "TELVOMEX_LOOKUP_HOST";

    /// <summary>The stand-in's host and port, or <see langword="null"/> when the variable is unset.</summary>
    public static (string Host, int Port)? Current => Parse(Environment.GetEnvironmentVariable(VariableName));

    /// <summary>Where a WHOIS query for <paramref name="server"/> goes: the stand-in, or the server itself on <paramref name="port"/>.</summary>
    public static (string Host, int Port) WhoisServer(string server, int port) => Current ?? (server, port);

    /// <summary>The base address of an HTTP lookup API: <c>http://host:port/</c> of the stand-in, or <paramref name="publicBase"/>.</summary>
    public static Uri HttpBase(Uri publicBase) =>
        Current is { } stand ? new UriBuilder(Uri.UriSchemeHttp, stand.Host, stand.Port, "/").Uri : publicBase;

    /// <summary>The DNS server a Team Cymru query is sent to: the stand-in's UDP port, or <paramref name="publicResolver"/>.</summary>
    public static IPEndPoint DnsServer(IPEndPoint publicResolver)
    {
        if (Current is not { } stand)
        {
            return publicResolver;
        }

        // A name (e.g. "localhost") is resolved through the OS once per query.
        var address = IPAddress.TryParse(stand.Host, out var literal)
            ? literal
            : System.Net.Dns.GetHostAddresses(stand.Host)[0];
        return new IPEndPoint(address, stand.Port);
    }

    /// <summary>Reads <c>host:port</c>, <c>[v6]:port</c> or <c>v4:port</c>; null for an unset value.</summary>
    /// <exception cref="InvalidOperationException">The value is set but is not a host and port.</exception>
    internal static (string Host, int Port)? Parse(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var text = value.Trim();
        if (IPEndPoint.TryParse(text, out var endpoint) && endpoint.Port != 0)
        {
            return (endpoint.Address.ToString(), endpoint.Port);
        }

        var colon = text.LastIndexOf(':');
        if (colon > 0 && text.IndexOf(':') == colon
            && int.TryParse(text[(colon + 1)..], out var port) && port is > 0 and <= 65535
            && Uri.CheckHostName(text[..colon]) == UriHostNameType.Dns)
        {
            return (text[..colon], port);
        }

        throw new InvalidOperationException(
            $"{VariableName}='{value}' is not a host and port such as 127.0.0.1:4343.");
    }
}
