using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using TelvoMex.Core.Settings;

namespace TelvoMex.Core.Dns;

/// <summary>
/// Forward and reverse name resolution behind <see cref="IDnsResolver" />. Reverse answers
/// come from a short-lived cache, failures are returned rather than thrown (a missing PTR is
/// an expected answer, not an exception), and cancellation is honoured.
/// </summary>
public class DnsResolver : IDnsResolver
{
    private readonly ILogger<DnsResolver> _logger;

    //the airgap gate is consulted on the reverse path too: a reverse lookup is still a DNS
    //query, so every direction passes through the same check.
    private readonly IAirgapPolicy _airgapPolicy;

    //value is nullable: caching a deliberate miss ("no PTR") is as valuable as caching a hit,
    //or every traceroute re-asks the resolver for every hop.
    private readonly ConcurrentDictionary<string, (string? Hostname, DateTimeOffset Expires)> _reverseCache = new();

    /// <summary>
    /// Hits and misses both live this long. A host with no PTR, or one whose lookup failed, is not
    /// asked again for 30 minutes.
    /// </summary>
    private static readonly TimeSpan ReverseCacheTtl = TimeSpan.FromMinutes(30);

    public DnsResolver(ILogger<DnsResolver> logger, IAirgapPolicy airgapPolicy)
    {
        _logger = logger;
        _airgapPolicy = airgapPolicy ?? throw new ArgumentNullException(nameof(airgapPolicy));
    }

    /// <summary>
    /// The structured answer: status, the A/AAAA set and the OS resolver's own failure text.
    /// An address literal resolves locally and offline — "192.168.1.1" is already its own answer.
    /// </summary>
    public async Task<DnsHostEntry> ResolveAddressesAsync(
        string hostOrAddress,
        AddressFamily family,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(hostOrAddress);

        // Example: "::1" asked with InterNetwork comes back Resolved with no addresses.
        // HasAddresses is then false, and DescribeFailure reads "No addresses returned".
        if (IPAddress.TryParse(hostOrAddress, out var literal))
        {
            return new DnsHostEntry
            {
                Status = DnsLookupStatus.Resolved,
                Query = hostOrAddress,
                Addresses = family == AddressFamily.Unspecified || literal.AddressFamily == family
                    ? new[] { literal }
                    : Array.Empty<IPAddress>()
            };
        }

        //a name is the gate's business; an address literal above is not, so an airgapped
        //caller can still work by IP.
        if (!_airgapPolicy.AllowInAppDns)
        {
            _logger.LogTrace(
                "Forward DNS: airgap-block-dns enabled, refusing lookup for {Hostname}",
                hostOrAddress);
            return DnsHostEntry.BlockedByAirgap(hostOrAddress);
        }

        // This check runs only after the literal and airgap paths, so those answers still come
        // back on an already-cancelled token.
        ct.ThrowIfCancellationRequested();
        _logger.LogTrace("Forward DNS query: {Hostname} ({Family})", hostOrAddress, family);

        try
        {
            var addresses = await System.Net.Dns.GetHostAddressesAsync(hostOrAddress, family, ct);
            _logger.LogDebug(
                "Forward DNS resolved: {Hostname} → {Count} address(es)",
                hostOrAddress, addresses.Length);

            // An empty answer set is reported as NotFound, the same as a missing record.
            return new DnsHostEntry
            {
                Status = addresses.Length > 0 ? DnsLookupStatus.Resolved : DnsLookupStatus.NotFound,
                Query = hostOrAddress,
                Addresses = addresses
            };
        }
        catch (OperationCanceledException)
        {
            // Rethrown so the catch-all below never turns cancellation into a Failed verdict.
            throw;
        }
        catch (SocketException ex) when (ex.SocketErrorCode is SocketError.HostNotFound or SocketError.NoData)
        {
            // HostNotFound and NoData mean the record is absent. Any other socket error, or any
            // other exception, means the resolver could not be asked, and that becomes Failed.
            _logger.LogDebug("Forward DNS not found: {Hostname} — {Error}", hostOrAddress, ex.Message);
            return new DnsHostEntry { Status = DnsLookupStatus.NotFound, Query = hostOrAddress, FailureMessage = ex.Message };
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Forward DNS failed: {Hostname} — {Error}", hostOrAddress, ex.Message);
            return new DnsHostEntry { Status = DnsLookupStatus.Failed, Query = hostOrAddress, FailureMessage = ex.Message };
        }
    }

    /// <summary>
    /// Resolves an IP address to its PTR name. Returns null when the zone has no record —
    /// a miss is the common case on LANs and is not an error, so it never throws.
    /// </summary>
    public async Task<string?> ResolveReverseAsync(string ipAddress, CancellationToken ct = default)
    {
        // The cache is read before the airgap gate, so an unexpired answer is still returned while
        // in-app DNS is blocked; no query goes out for it. An expired entry stays in the
        // dictionary until the next lookup overwrites it.
        if (_reverseCache.TryGetValue(ipAddress, out var cached) && cached.Expires > DateTimeOffset.UtcNow)
        {
            _logger.LogTrace("Reverse DNS cache hit: {Ip} → {Hostname}", ipAddress, cached.Hostname ?? "(no PTR)");
            return cached.Hostname;
        }

        //a reverse lookup is still a DNS query — same gate as the forward path above.
        if (!_airgapPolicy.AllowInAppDns)
        {
            _logger.LogTrace("Reverse DNS: airgap-block-dns enabled, refusing lookup for {Ip}", ipAddress);
            // The refusal is not cached. Once airgap allows DNS again, the next call asks the
            // resolver.
            return null;
        }

        _logger.LogTrace("Reverse DNS query: {Ip}", ipAddress);

        try
        {
            var entry = await System.Net.Dns.GetHostEntryAsync(ipAddress, ct);
            var hostname = entry.HostName;

            //GetHostEntryAsync returns the IP unchanged when the PTR lookup comes back empty.
            if (hostname == ipAddress)
                hostname = null;

            // The key is the exact text passed in, so two spellings of one address get separate
            // entries.
            _reverseCache[ipAddress] = (hostname, DateTimeOffset.UtcNow + ReverseCacheTtl);

            _logger.LogDebug(
                "Reverse DNS resolved: {Ip} → {Hostname}", ipAddress, hostname ?? "(no PTR)");
            return hostname;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            //no PTR / dead resolver are the usual causes; both are "nothing to show",
            //not a traceroute- or sweep-breaking event
            _logger.LogTrace("Reverse DNS failed: {Ip} — {Error}", ipAddress, ex.Message);
            // The filter above lets cancellation propagate and leaves nothing cached. Any other
            // failure is stored as a 30-minute miss, the same as an empty PTR.
            _reverseCache[ipAddress] = (null, DateTimeOffset.UtcNow + ReverseCacheTtl);
            return null;
        }
    }

    /// <summary>
    /// The structured host-entry answer — the same query <see cref="ResolveReverseAsync" /> makes, but
    /// with the verdict and the canonical/alias spread kept, so a zone with no record
    /// reads as <see cref="DnsLookupStatus.NotFound" /> and an unreachable resolver as
    /// <see cref="DnsLookupStatus.Failed" /> instead of both collapsing into "nothing".
    /// </summary>
    public async Task<DnsHostEntry> ResolveHostEntryAsync(string hostOrAddress, CancellationToken ct = default)
    {
        //same privacy gate as every other lookup above — an airgapped structured answer is
        //"blocked", not an entry carrying the query back as its own HostName.
        if (!_airgapPolicy.AllowInAppDns)
        {
            _logger.LogTrace(
                "Host entry: airgap-block-dns enabled, refusing lookup for {Query}",
                hostOrAddress);
            return DnsHostEntry.BlockedByAirgap(hostOrAddress);
        }

        ct.ThrowIfCancellationRequested();
        _logger.LogTrace("Host entry query: {Query}", hostOrAddress);

        try
        {
            var entry = await System.Net.Dns.GetHostEntryAsync(hostOrAddress, ct);
            _logger.LogDebug(
                "Host entry resolved: {Query} → {Canonical} ({Count} addresses)",
                hostOrAddress, entry.HostName, entry.AddressList.Length);

            // AddressList alone decides the status: a host name with no addresses is still
            // NotFound.
            return new DnsHostEntry
            {
                Status = entry.AddressList.Length > 0 ? DnsLookupStatus.Resolved : DnsLookupStatus.NotFound,
                Query = hostOrAddress,
                CanonicalName = string.IsNullOrEmpty(entry.HostName) ? null : entry.HostName,
                Aliases = entry.Aliases,
                Addresses = entry.AddressList
            };
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (SocketException ex) when (ex.SocketErrorCode is SocketError.HostNotFound or SocketError.NoData)
        {
            _logger.LogTrace("Host entry not found: {Query} — {Error}", hostOrAddress, ex.Message);
            return new DnsHostEntry { Status = DnsLookupStatus.NotFound, Query = hostOrAddress, FailureMessage = ex.Message };
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Host entry lookup failed: {Query} — {Error}", hostOrAddress, ex.Message);
            return new DnsHostEntry { Status = DnsLookupStatus.Failed, Query = hostOrAddress, FailureMessage = ex.Message };
        }
    }

    public void ClearCache()
    {
        // The count is read before Clear. Entries added concurrently in between can make the
        // logged number differ from what was actually removed.
        var reverse = _reverseCache.Count;
        _reverseCache.Clear();
        _logger.LogDebug("DNS cache cleared: {Reverse} reverse entries removed", reverse);
    }
}

/// <summary>
/// Thrown by a consumer of a <see cref="DnsHostEntry" /> verdict when the lookup was refused
/// by airgap mode; the message is the verdict's own failure sentence.
/// </summary>
public sealed class InAppDnsRefusedException : InvalidOperationException
{
    /// <param name="refusal">A <see cref="DnsLookupStatus.BlockedByAirgap" /> verdict.</param>
    public InAppDnsRefusedException(DnsHostEntry refusal)
        : base(Sentence(refusal))
    {
        Query = refusal.Query;
    }

    /// <summary>The name/address the lookup was for — the same <see cref="DnsHostEntry.Query" /> the verdict carries.</summary>
    public string Query { get; }

    private static string Sentence(DnsHostEntry refusal)
    {
        // This runs as the base-constructor argument. A null or non-airgap verdict throws before
        // Query is ever set.
        ArgumentNullException.ThrowIfNull(refusal);
        if (refusal.Status != DnsLookupStatus.BlockedByAirgap)
        {
            throw new ArgumentException(
                $"only a {nameof(DnsLookupStatus.BlockedByAirgap)} answer is a refusal; " +
                    $"this one is {refusal.Status}",
                nameof(refusal));
        }

        // The check above admits only BlockedByAirgap, and DescribeFailure never returns null for
        // that status.
        return refusal.DescribeFailure()!;
    }
}
