using System.Net.Sockets;
using System.Text;

using TelvoMex.Core.Settings;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace TelvoMex.Core.Tools;

/// <summary>
/// RFC 3912 WHOIS protocol client.
/// Queries the IANA WHOIS server to discover the authoritative referral server
/// for a given domain, IP address, or AS number, then queries that authoritative
/// server and returns its response.
/// </summary>
/// <remarks>
/// A WHOIS lookup publishes the query - the monitored host's IP address or name -
/// to a public server. The lookup is gated on
/// <see cref="IAirgapPolicy.AllowExternalEnrichment"/> and refuses with
/// <see cref="WhoisAirgapBlockedException"/> while it is off.
/// </remarks>
public sealed class WhoisClient
{
    private const int WhoisPort = 43;
    private const int TimeoutMs = 10000;
    public const string IanaWhoisServer = "whois.iana.org";

    private readonly IAirgapPolicy _airgapPolicy;
    private readonly ILogger _logger;

    public WhoisClient(IAirgapPolicy airgapPolicy, ILogger? logger = null)
    {
        _airgapPolicy = airgapPolicy ?? throw new ArgumentNullException(nameof(airgapPolicy));
        _logger       = logger ?? NullLogger.Instance;
    }

    /// <summary>
    /// Performs a full WHOIS lookup: IANA referral + authoritative server query.
    /// Returns the authoritative response, or the IANA response when no referral is found.
    /// </summary>
    /// <param name="query">
    /// Domain name, IPv4/IPv6 address, or AS number (e.g. "ripe.net", "8.8.8.8", "AS3333").
    /// </param>
    /// <param name="ct">Optional cancellation token.</param>
    public async Task<string> LookupAsync(string query, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(query))
            throw new ArgumentException("Query must not be empty.", nameof(query));

        query = query.Trim();

        // The check follows validation and trimming but comes before the first connect, so a
        // refused lookup sends nothing over the network.
        if (!_airgapPolicy.AllowExternalEnrichment)
        {
            _logger.LogInformation(
                "WHOIS lookup for {Query} refused: airgap mode is enabled, no request left the machine",
                query);
            throw new WhoisAirgapBlockedException();
        }

        _logger.LogInformation("WHOIS lookup started for query: {Query}", query);

        // Step 1 — ask IANA who is authoritative for this resource
        string ianaResponse = await QueryServerAsync(IanaWhoisServer, query, ct)
                                      .ConfigureAwait(false);

        _logger.LogDebug("IANA response received, {Length} characters", ianaResponse.Length);

        string? authServer = ParseReferralServer(ianaResponse);

        if (string.IsNullOrEmpty(authServer))
        {
            _logger.LogDebug("No referral server found for {Query}, returning IANA response", query);
            // The header here says "Server:" rather than "Authoritative server:", so callers can
            // tell which kind of answer they got.
            return $"[Query: {query}]\n[Server: {IanaWhoisServer}]\n\n{ianaResponse}";
        }

        _logger.LogDebug("Referral server resolved: {AuthServer} for query {Query}", authServer, query);

        // Step 2 — query the authoritative server
        string authResponse = await QueryServerAsync(authServer, query, ct)
                                     .ConfigureAwait(false);

        _logger.LogDebug("Authoritative response received from {AuthServer}, {Length} characters",
                         authServer, authResponse.Length);

        // Build combined output with a clear header
        var output = new StringBuilder();
        output.AppendLine($"[Query: {query}]");
        output.AppendLine($"[Authoritative server: {authServer}]");
        output.AppendLine();
        output.Append(authResponse);

        return output.ToString();
    }

    // -------------------------------------------------------------------------
    // Internal helpers
    // -------------------------------------------------------------------------

    /// <summary>
    /// Opens a TCP connection, sends the WHOIS query, and reads the full response.
    /// </summary>
    private static async Task<string> QueryServerAsync(
        string server, string query, CancellationToken ct = default)
    {
        using var client = new TcpClient();

        // Use a combined cancellation token for connect + read timeout
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One 10 s budget covers connect, write and read together, not each step separately.
        // Caller cancellation also ends it.
        timeoutCts.CancelAfter(TimeoutMs);

        // TELVOMEX_LOOKUP_HOST sends every WHOIS server's query to the local stand-in.
        var (host, port) = LookupHostOverride.WhoisServer(server, WhoisPort);
        await client.ConnectAsync(host, port, timeoutCts.Token)
                    .ConfigureAwait(false);

        await using var stream = client.GetStream();
        stream.ReadTimeout  = TimeoutMs;
        stream.WriteTimeout = TimeoutMs;

        // WHOIS protocol: send query followed by CRLF
        byte[] queryBytes = Encoding.ASCII.GetBytes(query + "\r\n");
        await stream.WriteAsync(queryBytes, timeoutCts.Token)
                    .ConfigureAwait(false);

        // Read entire response until server closes the connection
        using var reader = new StreamReader(stream, Encoding.UTF8);
        // The reply has no length prefix, so only the server closing the connection ends it. The
        // token keeps a silent server from holding this open.
        return await reader.ReadToEndAsync(timeoutCts.Token)
                           .ConfigureAwait(false);
    }

    /// <summary>
    /// Scans an IANA WHOIS response for a referral server field.
    /// IANA uses "refer:"; some responses use "ReferralServer:" instead.
    /// Returns the referral server or null if not found.
    /// </summary>
    internal static string? ParseReferralServer(string response)
    {
        // Splitting on '\n' and trimming each line also handles CRLF replies. The first usable
        // referral line wins.
        foreach (string rawLine in response.Split('\n'))
        {
            string line = rawLine.Trim();

            // IANA format: "refer: whois.arin.net"
            if (line.StartsWith("refer:", StringComparison.OrdinalIgnoreCase))
            {
                string value = line["refer:".Length..].Trim();
                // An empty "refer:" value is skipped and scanning goes on.
                if (!string.IsNullOrEmpty(value))
                    return value;
            }

            // Some responses use "ReferralServer: whois://whois.denic.de"
            if (line.StartsWith("ReferralServer:", StringComparison.OrdinalIgnoreCase))
            {
                string value = line["ReferralServer:".Length..].Trim();

                // Strip protocol prefix if present (e.g. "whois://")
                if (value.StartsWith("whois://", StringComparison.OrdinalIgnoreCase))
                    value = value["whois://".Length..];

                // Strip optional port suffix
                int portSep = value.IndexOf(':');
                if (portSep > 0)
                    value = value[..portSep];

                if (!string.IsNullOrEmpty(value))
                    return value;
            }
        }

        // This also returns null for an empty response.
        return null;
    }

}
