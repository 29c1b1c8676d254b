using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace TelvoMex.Platform.Abstractions;

/// <summary>
/// The shared seam for every OS ARP prober: the concurrent-lookup collapse every OS prober
/// needs, so each backend is one table read plus that OS's primitive.
/// </summary>
/// <remarks>
/// <para>
/// <b>The bounded-snapshot cache.</b> The dashboard resolves many neighbour
/// cards close together. The bound is HONOURED STRUCTURALLY by this base: <b>one OS table read per
/// burst</b>. A short-TTL ARP/neighbour snapshot is taken via the one shared table read
/// (<see cref="IPlatformNetwork.GetArpTableAsync"/>), and every concurrent per-IP lookup is served from
/// that snapshot — answered from the cached snapshot for as long as it is unexpired
/// (<see cref="GetTableAsync"/>).
/// </para>
/// <para>
/// <b>Freshness.</b> In-flight table reads are COLLAPSED (one read serves every waiter).
/// <see cref="LookupCachedAsync"/> reports Unsupported when the table could not be read.
/// </para>
/// </remarks>
public abstract class ArpProberBase : IArpProber
{
    /// <summary>How long one ARP/neighbour snapshot serves concurrent per-IP lookups before they share a
    /// fresh one (the TTL discipline applied to a host-wide table).</summary>
    public static readonly TimeSpan TableSnapshotTtl = TimeSpan.FromSeconds(1);

    protected ArpProberBase(IPlatformNetwork network)
    {
        Network = network ?? throw new ArgumentNullException(nameof(network));
    }

    /// <summary>The ONE OS-network surface — the prober's only dependency: the table read that
    /// backs the snapshot.</summary>
    protected IPlatformNetwork Network { get; }

    /// <inheritdoc/>
    public abstract Task<ArpProbeResult> ResolveAsync(string ipAddress, CancellationToken ct = default);

    /// <summary>The cached forward resolution: answered from the shared host-wide snapshot
    /// while it is younger than the TTL.</summary>
    public async Task<ArpProbeResult> LookupCachedAsync(string ipAddress, CancellationToken ct = default)
    {
        // An unparsable IP is answered as NoResponse without touching the table, so a bad address
        // never triggers an OS read.
        if (!IPAddress.TryParse(ipAddress, out var address))
        {
            return ArpProbeResult.NoResponse;
        }

        // Served from the shared snapshot, so the answer can be up to TableSnapshotTtl (1 s) old.
        var table = await GetTableAsync(forceFresh: false, ct).ConfigureAwait(false);
        if (!table.WasRead)
        {
            // A failed read is reported as Unsupported with the reason, not as NoResponse.
            return ArpProbeResult.Unsupported(table.UnavailableReason!);
        }

        var entry = FindEntry(table.Entries, address);
        // An entry found with an empty MAC (an incomplete row) still yields NoResponse: it proves
        // the address is listed but verifies no hardware address.
        return entry?.MacAddress is { Length: > 0 } mac
            ? ArpProbeResult.Resolved(entry.MacAddress)
            : ArpProbeResult.NoResponse;
    }

    // ----- the concurrent-lookup collapse, shared by every OS prober -------------------------------

    private readonly object _gate = new();
    /// <summary>
    /// Paired with MinValue below, this empty placeholder is never served: the first call always
    /// finds the snapshot expired and reads the table.
    /// </summary>
    private ArpTableSnapshot _snapshot = ArpTableSnapshot.Read([]);   // the last snapshot
    private DateTimeOffset _snapshotTaken = DateTimeOffset.MinValue; // when _snapshot was read
    private Task<ArpTableSnapshot>? _inFlight;                       // the single in-flight table read

    /// <summary>
    /// Returns the host-wide neighbour-table snapshot: the cached one while it is younger than the TTL,
    /// otherwise ONE refresh shared by every concurrent caller.
    /// </summary>
    protected Task<ArpTableSnapshot> GetTableAsync(bool forceFresh, CancellationToken ct)
    {
        // ReadTableAsync runs synchronously up to its first await while _gate is held. Monitor
        // locks are re-entrant, so its own lock blocks cannot deadlock here. The token of the
        // caller that starts a read is the one the shared read uses.
        lock (_gate)
        {
            // forceFresh skips only the cache; it still joins a read already in flight.
            if (!forceFresh && DateTimeOffset.UtcNow - _snapshotTaken < TableSnapshotTtl)
            {
                return Task.FromResult(_snapshot);
            }

            // Collapse: an in-flight read is joined by every waiter rather than a second OS read racing it.
            var read = _inFlight ??= ReadTableAsync(ct);
            // A read that finished before being stored is not left behind as in-flight.
            if (read.IsCompleted)
            {
                _inFlight = null;
            }

            return read;
        }
    }

    private async Task<ArpTableSnapshot> ReadTableAsync(CancellationToken token)
    {
        try
        {
            // Awaited outside the lock, so callers inside the TTL are not blocked by a slow OS
            // read.
            var snapshot = await Network.GetArpTableAsync(token).ConfigureAwait(false);
            lock (_gate)
            {
                _snapshot = snapshot;
                // The TTL is counted from when the read completed, not from when it started.
                _snapshotTaken = DateTimeOffset.UtcNow;
            }

            return snapshot;
        }
        catch (Exception ex) when (!token.IsCancellationRequested)
        {
            // A failure becomes an Unavailable snapshot instead of an exception, and is not stored
            // as _snapshot, so the next call retries the read. Cancellation is not caught and
            // reaches every waiter that joined this read.
            return ArpTableSnapshot.Unavailable($"reading the ARP/neighbour table failed: {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            lock (_gate)
            {
                _inFlight = null; // the NEXT caller after the TTL funds a fresh read
            }
        }
    }

    /// <summary>The entry for an IP, validation winning over incompleteness — an incomplete row set ahead of
    /// a real neighbour line must not mask a later, complete one for the same address.</summary>
    protected static ArpTableEntry? FindEntry(IReadOnlyList<ArpTableEntry> table, IPAddress address)
    {
        ArpTableEntry? firstMatch = null;
        foreach (var entry in table)
        {
            // Compared as parsed addresses, so different spellings of one IPv6 address match. Rows
            // whose IP does not parse are skipped.
            if (IPAddress.TryParse(entry.IpAddress, out var parsed) && parsed.Equals(address))
            {
                if (entry.MacAddress.Length > 0)
                {
                    return entry;
                }

                firstMatch ??= entry;
            }
        }

        return firstMatch;
    }
}
