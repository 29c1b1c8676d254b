using System;
using System.Collections.Generic;
using TelvoMex.Core.Alerts;

namespace TelvoMex.Core.Metrics;

/// <summary>
/// A single event on the session timeline. Raised by probe / alert / DNS-change sources,
/// rendered as a marker on the timeline strip.
/// </summary>
/// <param name="Timestamp">When the event occurred (UTC).</param>
/// <param name="Type">Coarse classification — drives marker glyph + color.</param>
/// <param name="Summary">One-line human-readable description. Shown as hover tooltip and in cluster popups.</param>
/// <param name="Severity">Severity for marker styling and threshold-slider filtering.</param>
/// <param name="Metadata">Optional named fields for export/deep-link. Free-form keys; values should be JSON-friendly.</param>
public sealed record TimelineEvent(
    DateTimeOffset Timestamp,
    TimelineEventType Type,
    string Summary,
    AlertSeverity Severity,
    IReadOnlyDictionary<string, string>? Metadata = null);

/// <summary>
/// Thread-safe, append-mostly timeline store. Maintained in timestamp order so insertion
/// and range queries can do binary search.
///
/// <para>Memory budget: a 3.5 h session can accumulate ~100-1000 events at most. Stored in a plain
/// List — no ring buffer, no eviction. If memory pressure ever becomes real we revisit.</para>
/// </summary>
public sealed class TimelineEventStore
{
    /// <summary>
    /// Invariant: this list is always sorted by Timestamp. The binary searches in Add and GetRange
    /// depend on it.
    /// </summary>
    private readonly List<TimelineEvent> _events = [];
    private readonly object _lock = new();

    /// <summary>
    /// Total event count. Lock-protected snapshot.
    /// </summary>
    public int Count
    {
        get { lock (_lock) return _events.Count; }
    }

    /// <summary>
    /// Add an event in timestamp order — fast-path for the common case where new events arrive
    /// strictly after all existing ones; falls back to insertion sort otherwise.
    /// </summary>
    public void Add(TimelineEvent evt)
    {
        ArgumentNullException.ThrowIfNull(evt);
        lock (_lock)
        {
            // Fast path: new event is after everything — just append.
            if (_events.Count == 0 || _events[^1].Timestamp <= evt.Timestamp)
            {
                _events.Add(evt);
                return;
            }
            // Slow path: out-of-order arrival. Binary-search the insertion point.
            var lo = 0; var hi = _events.Count;
            while (lo < hi)
            {
                // The unsigned shift keeps the midpoint correct even if lo + hi overflows int.
                var mid = (lo + hi) >>> 1;
                // This is an upper-bound search. An out-of-order event lands after any existing
                // events with the same timestamp, which keeps ties in arrival order.
                if (_events[mid].Timestamp <= evt.Timestamp) lo = mid + 1; else hi = mid;
            }
            _events.Insert(lo, evt);
        }
    }

    /// <summary>
    /// Snapshot of all events in chronological order. Safe to iterate without holding the lock.
    /// </summary>
    public IReadOnlyList<TimelineEvent> GetAll()
    {
        lock (_lock) return [.. _events];
    }

    /// <summary>
    /// Events whose timestamp falls in [from, to], inclusive both ends. Chronological order.
    /// </summary>
    public IReadOnlyList<TimelineEvent> GetRange(DateTimeOffset from, DateTimeOffset to)
    {
        // A reversed range throws instead of returning an empty list.
        if (to < from) throw new ArgumentException("'to' must be >= 'from'", nameof(to));
        lock (_lock)
        {
            var results = new List<TimelineEvent>();
            // Binary search for the start
            var lo = 0; var hi = _events.Count;
            while (lo < hi)
            {
                var mid = (lo + hi) >>> 1;
                // This is a lower-bound search: it finds the first event at or after from. The
                // loop below stops at the first event past to.
                if (_events[mid].Timestamp < from) lo = mid + 1; else hi = mid;
            }
            for (var i = lo; i < _events.Count && _events[i].Timestamp <= to; i++)
                results.Add(_events[i]);
            return results;
        }
    }

    /// <summary>
    /// First event strictly after <paramref name="after"/>. Optionally filtered by type.
    /// Returns null when no matching event exists.
    /// </summary>
    public TimelineEvent? FindNext(DateTimeOffset after, TimelineEventType? ofType = null)
    {
        lock (_lock)
        {
            for (var i = 0; i < _events.Count; i++)
            {
                var e = _events[i];
                if (e.Timestamp <= after) continue;
                if (ofType is not null && e.Type != ofType.Value) continue;
                return e;
            }
            return null;
        }
    }

    /// <summary>
    /// Most recent event strictly before <paramref name="before"/>. Optionally filtered by type.
    /// </summary>
    public TimelineEvent? FindPrevious(DateTimeOffset before, TimelineEventType? ofType = null)
    {
        lock (_lock)
        {
            for (var i = _events.Count - 1; i >= 0; i--)
            {
                var e = _events[i];
                // The comparison is strict, so an event exactly at before is never returned.
                if (e.Timestamp >= before) continue;
                if (ofType is not null && e.Type != ofType.Value) continue;
                return e;
            }
            return null;
        }
    }

    /// <summary>
    /// Clears all events. Called when a new session starts.
    /// </summary>
    public void Clear()
    {
        lock (_lock) _events.Clear();
    }

    /// <summary>
    /// Returns the <see cref="TimelineEvent.Metadata"/>["NewPathId"] of the most recent
    /// <see cref="TimelineEventType.PathChanged"/> event at-or-before <paramref name="at"/>,
    /// or <c>null</c> when no PathChanged event has occurred yet (consumer should default
    /// to PathId=1 in that case).
    ///
    /// <para>PS overlay support: lets a consumer translate a playback timestamp into "which
    /// path was live at that moment?" without reaching into private internals. Runs in
    /// O(n) over events from latest to earliest — bounded by the timeline size which is
    /// small (tens to hundreds of events per session).</para>
    /// </summary>
    public int? GetActivePathIdAt(DateTimeOffset at)
    {
        lock (_lock)
        {
            for (int i = _events.Count - 1; i >= 0; i--)
            {
                var e = _events[i];
                // at is inclusive, so a path change stamped exactly at the playback time counts as
                // already live.
                if (e.Timestamp > at) continue;
                if (e.Type != TimelineEventType.PathChanged) continue;
                if (e.Metadata is null) continue;
                // A PathChanged event without a parsable NewPathId is skipped. The search then
                // falls back to the next earlier path change instead of returning null.
                if (!e.Metadata.TryGetValue("NewPathId", out var pathStr)) continue;
                if (int.TryParse(pathStr, out var id)) return id;
            }
            return null;
        }
    }

    /// <summary>
    /// Bucketize events into a fixed number of equal-width time slices across [sessionStart, sessionEnd].
    /// Returns an array of event counts per bucket. Used by the timeline renderer to draw a density
    /// sparkline alongside the event markers.
    /// </summary>
    /// <param name="sessionStart">Inclusive lower bound; events before this clamp into bucket 0.</param>
    /// <param name="sessionEnd">Exclusive upper bound; events at-or-after this clamp into the last bucket.</param>
    /// <param name="bucketCount">Number of slices (must be >= 1). Typically the pixel width of the timeline panel.</param>
    public int[] ComputeDensity(DateTimeOffset sessionStart, DateTimeOffset sessionEnd, int bucketCount)
    {
        if (bucketCount < 1) throw new ArgumentOutOfRangeException(nameof(bucketCount), "must be >= 1");
        if (sessionEnd < sessionStart) throw new ArgumentException("sessionEnd < sessionStart", nameof(sessionEnd));
        var result = new int[bucketCount];
        var totalMs = (sessionEnd - sessionStart).TotalMilliseconds;
        // Because of the check above, this case is reached only when start equals end.
        if (totalMs <= 0d)
        {
            // Zero-length session — every event lands in bucket 0.
            lock (_lock) result[0] = _events.Count;
            // Every event is counted here, including events outside the session range.
            return result;
        }
        lock (_lock)
        {
            foreach (var e in _events)
            {
                var offsetMs = (e.Timestamp - sessionStart).TotalMilliseconds;
                // For example, in a 600 000 ms session with 100 buckets, an event at 90 000 ms
                // gives floor(90 000 / 600 000 × 100) = 15. An event exactly at sessionEnd gives
                // 100 and is clamped to 99.
                var bucket = (int)System.Math.Floor(offsetMs / totalMs * bucketCount);
                if (bucket < 0) bucket = 0;
                else if (bucket >= bucketCount) bucket = bucketCount - 1;
                result[bucket]++;
            }
        }
        return result;
    }

    /// <summary>
    /// A graph-independent event marker group. Each cluster collapses adjacent events whose
    /// pixel positions overlap at the current zoom — typically rendered as "+N" when N > 1.
    /// </summary>
    /// <param name="Events">Events in this cluster, chronological order.</param>
    /// <param name="AnchorTimestamp">Timestamp of the middle event of the cluster — marker x-coordinate uses this.</param>
    public sealed record EventCluster(IReadOnlyList<TimelineEvent> Events, DateTimeOffset AnchorTimestamp);

    /// <summary>
    /// Bucketize events into pixel columns then cluster adjacent same-pixel events.
    /// <para>Consumers call this once per render (or whenever zoom/events change) and walk the
    /// result to draw markers. The store owns this because the spec demands graph-independence —
    /// no UI-specific code leaks into the renderer.</para>
    /// </summary>
    /// <param name="sessionStart">Timeline anchor (UTC).</param>
    /// <param name="sessionEnd">Timeline right edge (UTC).</param>
    /// <param name="pixelWidth">Target timeline width in pixels.</param>
    /// <param name="minSpacingPx">Minimum horizontal pixel spacing; events closer than this collapse into one cluster.</param>
    public IReadOnlyList<EventCluster> ClusterForRendering(
        DateTimeOffset sessionStart,
        DateTimeOffset sessionEnd,
        int pixelWidth,
        double minSpacingPx)
    {
        if (pixelWidth < 1) throw new ArgumentOutOfRangeException(nameof(pixelWidth));
        if (minSpacingPx < 0d) throw new ArgumentOutOfRangeException(nameof(minSpacingPx));
        if (sessionEnd < sessionStart) throw new ArgumentException("sessionEnd < sessionStart", nameof(sessionEnd));

        var totalMs = (sessionEnd - sessionStart).TotalMilliseconds;
        var clusters = new List<EventCluster>();
        double lastPxEnd = double.NegativeInfinity;
        List<TimelineEvent>? current = null;

        TimelineEvent[] snapshot;
        // Copy the events under the lock so the pixel math below runs without holding it.
        lock (_lock) snapshot = [.. _events];

        foreach (var e in snapshot)
        {
            // In a zero-length session, every event maps to pixel 0.
            var fraction = totalMs > 0d ? (e.Timestamp - sessionStart).TotalMilliseconds / totalMs : 0d;
            if (fraction < 0d) fraction = 0d;
            else if (fraction > 1d) fraction = 1d;
            var pxCenter = fraction * pixelWidth;

            // lastPxEnd holds the position of the cluster's first event, not its latest. A cluster
            // therefore spans less than minSpacingPx, and a steady chain of close events still
            // splits. With minSpacingPx 0, no events merge, because the difference is never
            // negative.
            if (current is not null && pxCenter - lastPxEnd < minSpacingPx)
            {
                current.Add(e);
                continue;
            }
            if (current is not null)
                clusters.Add(new EventCluster(current, current[current.Count / 2].Timestamp));

            current = [e];
            lastPxEnd = pxCenter;
        }
        // Flush the open cluster. An empty store yields an empty list.
        if (current is not null)
            clusters.Add(new EventCluster(current, current[current.Count / 2].Timestamp));

        return clusters;
    }
}
