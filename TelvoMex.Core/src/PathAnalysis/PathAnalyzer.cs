using Microsoft.Extensions.Logging;
using TelvoMex.Core.Probing;
using TelvoMex.Core.Traceroute;

namespace TelvoMex.Core.PathAnalysis;

/// <summary>
/// Analyzes traceroute results to determine network paths and detect changes.
/// </summary>
public partial class PathAnalyzer
{
    /// <summary>
    /// Every field below is read and written only under this lock. PathDiscovered and PathChanged
    /// are raised while it is held, so handlers run inside it and a slow handler holds up other
    /// callers.
    /// </summary>
    private readonly object _sync = new();
    private readonly List<PathIdentity> _paths = new();
    private int _nextPathId = 1;
    private readonly TimeSpan _stalenessThreshold;
    private readonly ILogger? _logger;

    public event EventHandler<PathIdentity>? PathDiscovered;
    public event EventHandler<(PathIdentity OldPath, PathIdentity NewPath)>? PathChanged;

    /// <summary>
    /// The array is a snapshot of the list, but the PathIdentity objects in it are the live ones
    /// and keep changing.
    /// </summary>
    public IReadOnlyList<PathIdentity> Paths { get { lock (_sync) return _paths.ToArray(); } }
    public PathIdentity? ActivePath { get { lock (_sync) return ActivePathUnlocked; } }
    /// <summary>
    /// After any ProcessResult at most one path is active, because the loop over _paths marks only
    /// the matched path active.
    /// </summary>
    private PathIdentity? ActivePathUnlocked => _paths.FirstOrDefault(p => p.IsActive);

    public PathAnalyzer(TimeSpan? stalenessThreshold = null, ILogger? logger = null)
    {
        _stalenessThreshold = stalenessThreshold ?? TimeSpan.FromMinutes(10);
        _logger = logger;
    }

    public void ProcessResult(TracerouteResult result)
    {
        lock (_sync)
        {
            ProcessResultUnlocked(result);
        }
    }

    private void ProcessResultUnlocked(TracerouteResult result)
    {
        var hopSequence = result.Hops.Select(h => h.ResponderIp).ToList();
        var timestamp = DateTimeOffset.UtcNow;

        // Captured before the activity loop below flips IsActive, so the ECMP log can name the
        // path that was active last cycle.
        var oldActive = ActivePathUnlocked;
        PathIdentity? matchedPath = null;

        // === DIAGNOSTIC: log full sequence (including null/timeouts) so we can see the raw shape of
        // every cycle. We need to distinguish "same network, different ECMP hops" from "different routes".
        var fullSeq = string.Join(" → ", hopSequence.Select(h => h ?? "*"));
        var responding = hopSequence.Count(h => h != null);
        _logger?.LogDebug(
            "PathAnalyzer: cycle result — {HopCount} hops ({Responding} responding), reached={Reached}, sequence=[{Sequence}]",
            hopSequence.Count, responding, result.ReachedDestination, fullSeq);

        var intermediate = TrimDestination(hopSequence);
        _logger?.LogDebug(
            "PathAnalyzer: intermediate hops (dest stripped) — {Count}: [{Sequence}]",
            intermediate.Count, string.Join(" → ", intermediate.Select(h => h ?? "*")));

        // Check against stored paths. The destination hop is the destination itself, so it's excluded
        // from both stored + incoming sequences (now guaranteed by the stored-path trim).
        foreach (var path in _paths)
        {
            // The first stored path that matches wins, in creation order. Because timeouts act as
            // wildcards, several paths can match the same sequence, and the lowest PathId then
            // takes it.
            if (path.MatchesSequence(hopSequence))
            {
                matchedPath = path;
                _logger?.LogTrace("PathAnalyzer: matched path #{PathId}", path.PathId);
                break;
            }
            else
            {
                // Detailed mismatch logging for each non-matching path so we can see WHERE sequences diverged.
                _logger?.LogDebug(
                    "PathAnalyzer: path #{PathId} NO MATCH — stored={StoredCount} hops vs incoming={IncomingCount} hops",
                    path.PathId, path.HopSequence.Count, hopSequence.Count);
                var maxLen = Math.Max(path.HopSequence.Count, hopSequence.Count);
                // Positions past the end of either list are read as null (wildcard), so only the
                // first TTL where both hops responded and differ is logged.
                for (var i = 0; i < maxLen; i++)
                {
                    var aHop = i < path.HopSequence.Count ? path.HopSequence[i] : null;
                    var bHop = i < hopSequence.Count ? hopSequence[i] : null;
                    if (aHop != null && bHop != null && !string.Equals(aHop, bHop, StringComparison.OrdinalIgnoreCase))
                    {
                        _logger?.LogDebug(
                            "PathAnalyzer:   mismatch at TTL {Ttl}: stored={Stored} vs incoming={Incoming}",
                            i + 1, aHop, bHop);
                        break;
                    }
                }
            }
        }

        if (matchedPath != null)
        {
            _logger?.LogDebug(
                "PathAnalyzer: cycle matched existing path #{PathId} — probes={Count} (timeouts-as-wildcards match succeeded)",
                matchedPath.PathId, matchedPath.ProbeCount + 1);
            matchedPath.LastSeen = timestamp;
            matchedPath.ProbeCount++;
            matchedPath.IsActive = true;

            // TraceMultipath extends MaxTtl when destination is unreached, so new cycles may reach past
            // where the stored path ended. Since the first N hops are identical (prefix match), the
            // incoming sequence is a strict extension of the stored one — capture those extra hops rather
            // than stopping at the stored length (which would leave the map tail stuck at an old hop
            // while the UI counts up).
            var merged = new List<string?>(matchedPath.HopSequence);
            bool pathExtended = false;
            // Only stored timeouts are filled in; a stored responding hop is never overwritten.
            // Stored [A,*,C] plus incoming [A,B,C] gives [A,B,C].
            for (var i = 0; i < Math.Min(merged.Count, hopSequence.Count); i++)
            {
                if (merged[i] == null && hopSequence[i] != null)
                {
                    merged[i] = hopSequence[i];
                    pathExtended = true;
                }
            }

            if (hopSequence.Count > merged.Count)
            {
                // Incoming has more hops than stored — but many of the extension positions may just be
                // continuation of the same destination (pad-to-maxTtl after destination reached). Only
                // append non-destination hops; if the tail is the destination repeating, we're done.
                string? storedDest = null;
                // The last responding stored hop is taken as the destination for echo detection.
                // It stays null if the stored path has no responders.
                for (int i = merged.Count - 1; i >= 0; i--) { if (merged[i] != null) { storedDest = merged[i]; break; } }
                var oldLen = merged.Count;
                for (int i = merged.Count; i < hopSequence.Count; i++)
                {
                    // Appending stops at the first repeat of that hop. Null hops before it are
                    // appended. Stored [A,B] plus incoming [A,B,C,D] gives [A,B,C,D]. Stored
                    // [A,*,C] plus incoming [A,B,C,C,C] gives [A,B,C], with no growth.
                    if (hopSequence[i] != null && storedDest != null
                        && string.Equals(hopSequence[i], storedDest, StringComparison.OrdinalIgnoreCase))
                        break; // destination echo — don't store
                    merged.Add(hopSequence[i]);
                }
                if (merged.Count > oldLen)
                {
                    pathExtended = true;
                    _logger?.LogDebug(
                        "PathAnalyzer: extended path #{PathId} from {OldLen} to {NewLen} hops (TTL expansion)",
                        matchedPath.PathId, oldLen, merged.Count);
                }
            }
            // A new list is assigned instead of editing the stored one, so a list already read
            // from HopSequence is not changed under the reader.
            if (pathExtended) matchedPath.HopSequence = merged;
        }
        else
        {
            // The full incoming sequence is stored, destination and trailing timeouts included.
            // Trimming happens only at match time.
            matchedPath = new PathIdentity
            {
                PathId = _nextPathId++,
                HopSequence = hopSequence,
                FirstSeen = timestamp,
                LastSeen = timestamp,
                ProbeCount = 1,
                IsActive = true
            };
            _paths.Add(matchedPath);

            // A count above one means the path just added is not the first.
            if (_paths.Count > 1)
            {
                // More than one path observed — this is new information and WARRANTS a warning
                _logger?.LogWarning(
                    "PATH SPLIT: new path #{NewId} created. Total paths now: {Total}. Incoming={InHops} hops, sequence=[{InSeq}]",
                    matchedPath.PathId, _paths.Count, hopSequence.Count,
                    string.Join(" → ", hopSequence.Select(h => h ?? "*")));
                foreach (var other in _paths.Where(p => p != matchedPath))
                {
                    _logger?.LogWarning(
                        "PATH SPLIT: existing path #{PathId} ({Probes} probes, last seen {Ago:F1}s ago): {Hops} hops = [{Seq}]",
                        other.PathId, other.ProbeCount, (timestamp - other.LastSeen).TotalSeconds,
                        other.HopSequence.Count,
                        string.Join(" → ", other.HopSequence.Select(h => h ?? "*")));
                }
            }
            else
            {
                // First path — emit as Information
                _logger?.LogInformation("First path discovered: pathId={PathId}, hops={Hops}, sequence=[{Sequence}]",
                    matchedPath.PathId, hopSequence.Count,
                    string.Join(" → ", hopSequence.Select(h => h ?? "*")));
            }

            PathDiscovered?.Invoke(this, matchedPath);
        }

        // === PATH ALTERNATION / ECMP DETECTION ===
        // Reset the "unseen" counter for the currently-matched path, and increment it for all others.
        // Only fade a path when it's been unseen for N+ consecutive cycles. This dampens
        // ECMP-induced alternation (two valid paths taking turns, routers load-balancing differently)
        // while still detecting genuine route changes.
        const int fadeThreshold = 5; // 5 probe cycles before fading old path
        // Unmatched paths count up on every cycle, even ones that faded long ago. A match resets
        // the count to zero.
        foreach (var p in _paths)
        {
            if (p == matchedPath)
            {
                p.IsActive = true;
                p._consecutiveUnseen = 0;
            }
            else
            {
                p.IsActive = false;
                p._consecutiveUnseen++;
            }
        }

        // Only fire PathChanged when a path crosses the fade threshold (i.e., a stable path disappears)
        foreach (var p in _paths)
        {
            // An equality test, so PathChanged fires once per unseen streak, on the fifth
            // consecutive miss. A path that returns resets to zero and can fade again later.
            if (p != matchedPath && p._consecutiveUnseen == fadeThreshold)
            {
                _logger?.LogInformation(
                    "Path #{PathId} faded: unseen for {Cycles} consecutive cycles " +
                    "(genuine route change)",
                    p.PathId, p._consecutiveUnseen);
                PathChanged?.Invoke(this, (p, matchedPath));
            }
        }

        // Log ECMP alternation at Debug level for diagnostics
        if (oldActive != null && oldActive != matchedPath && oldActive._consecutiveUnseen < fadeThreshold)
        {
            _logger?.LogDebug(
                "ECMP alternation: #{OldPathId} → #{NewPathId} (unseen={Unseen}, dampened)",
                oldActive.PathId, matchedPath.PathId, oldActive._consecutiveUnseen);
        }
    }

    public IReadOnlyList<PathIdentity> GetActivePaths()
    {
        lock (_sync)
        {
            return _paths.Where(p => p.IsActive).ToList();
        }
    }

    public int TotalPathsDiscovered { get { lock (_sync) return _paths.Count; } }

    /// <summary>Returns the hops before the last responding hop (the destination); trailing nulls are dropped too.</summary>
    private static IReadOnlyList<string?> TrimDestination(IReadOnlyList<string?> sequence)
    {
        // Drop trailing nulls and the destination hop itself. The destination hop IS the
        // destination, so it's always redundant info for path matching and map grouping.
        int lastReal = -1;
        for (int i = sequence.Count - 1; i >= 0; i--)
        {
            if (sequence[i] != null) { lastReal = i; break; }
        }
        // A list with no responders, empty included, comes back unchanged as the same instance.
        if (lastReal < 0) return sequence;
        var trimmed = new List<string?>();
        // Drops the last responder and everything after it. [A,*,C,*] gives [A,*].
        for (int i = 0; i < lastReal; i++) trimmed.Add(sequence[i]);
        return trimmed;
    }
}
