using System.Net;
using System.Net.NetworkInformation;
using Microsoft.Extensions.Logging;

namespace TelvoMex.Core.Probing;

/// <summary>
/// Path MTU Discovery by binary search over sized Don't-Fragment probes: a minimal probe first
/// checks reachability, then the ladder narrows between the largest size that passed and the
/// smallest size refused. A silent size is probed once more before the search gives up.
/// </summary>
public sealed class PathMtuProber
{
    private readonly ILogger _logger;
    private readonly IPathMtuProbeSender _sender;

    public PathMtuProber(ILogger logger, IPathMtuProbeSender sender)
    {
        _logger = logger;
        _sender = sender;
    }

    /// <summary>Runs the search and returns only the discovered MTU, if any.</summary>
    public async Task<int?> DiscoverMtuAsync(string targetIp, int ceiling, CancellationToken cancellationToken = default)
    {
        PathMtuResult result = await DiscoverAsync(targetIp, ceiling, null, cancellationToken);
        return result.DiscoveredMtu;
    }

    /// <summary>
    /// Runs the search against <paramref name="targetIp"/>, reporting each probe to
    /// <paramref name="onProbe"/> as it completes.
    /// </summary>
    public async Task<PathMtuResult> DiscoverAsync(
        string targetIp,
        int ceiling,
        Action<PathMtuProbeRecord>? onProbe = null,
        CancellationToken cancellationToken = default)
    {
        // The ceiling is clamped before any use, and the result reports the clamped value, not the
        // requested one.
        ceiling = PathMtuSearchPolicy.ClampCeiling(ceiling);
        var probes = new List<PathMtuProbeRecord>();

        // "*" is rejected explicitly, and so is anything else that does not parse as an IP
        // address; no name resolution happens here.
        if (string.IsNullOrWhiteSpace(targetIp) || targetIp == "*" || !IPAddress.TryParse(targetIp, out IPAddress? address))
            return new PathMtuResult(PathMtuVerdict.InvalidTarget, ceiling, 0, null, null, null, probes, 0, 0, "not an IP address");

        // Smallest possible packet first: if that draws no reply, the device is not reachable at all.
        PathMtuProbeReply check = await _sender.SendAsync(address, 68, 3000, cancellationToken);
        if (check.Outcome != PathMtuProbeOutcome.Passed)
        {
            if (check.Outcome == PathMtuProbeOutcome.Unsupported)
            {
                _logger.LogDebug("PMTUD: sized DF probes unsupported on this host ({Detail})", check.Detail);
                return new PathMtuResult(PathMtuVerdict.Unsupported, ceiling, 0, null, null, null, probes, 0, 0, check.Detail);
            }

            _logger.LogDebug("PMTUD: {Ip} unreachable ({Detail}), skipping", targetIp, check.Detail);
            return new PathMtuResult(PathMtuVerdict.Unreachable, ceiling, 0, null, null, null, probes, 0, 0, check.Detail);
        }

        // The search starts at 69 because the reachability probe already proved 68.
        int low = 69;
        int high = ceiling;
        int proven = 68;
        int? smallestTooBig = null;
        int? unanswered = null;
        string? fragmentingHop = null;
        int silentRetries = 0;
        PathMtuVerdict? stoppedWith = null;

        // The loop ends when the range is empty or a probe fixes the verdict. Each probe halves
        // the remaining range, so a 1500 ceiling takes about 11 probes.
        while (low <= high && stoppedWith == null)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Example: with low 69 and high 1500, the first size is 784. If it passes, low becomes
            // 785; if it is too big, high becomes 783.
            int size = (low + high) / 2;
            PathMtuProbeReply reply = await _sender.SendAsync(address, size, 3000, cancellationToken);

            string detail = reply.Outcome == PathMtuProbeOutcome.TooBig
                ? $"Too big (from {reply.Responder ?? "unknown"})"
                : reply.Detail;
            // The second field is the ICMP payload size, which is the on-wire size less 28.
            var record = new PathMtuProbeRecord(size, size - 28, reply.Outcome, detail);
            probes.Add(record);
            onProbe?.Invoke(record);

            switch (reply.Outcome)
            {
                case PathMtuProbeOutcome.Passed:
                    proven = size;
                    low = size + 1;
                    silentRetries = 0;
                    break;

                case PathMtuProbeOutcome.TooBig:
                    smallestTooBig = size;
                    if (reply.Responder != null)
                        fragmentingHop = reply.Responder;
                    high = size - 1;
                    silentRetries = 0;
                    break;

                // low and high stay unchanged, so the next pass re-probes the same size. Passed
                // and TooBig reset the counter, which lets a later size have its own retry.
                case PathMtuProbeOutcome.NoReply:
                    // Silence is retried once at the same size before the search stops.
                    if (silentRetries < 1)
                    {
                        silentRetries++;
                    }
                    else
                    {
                        unanswered = size;
                        stoppedWith = PathMtuVerdict.Inconclusive;
                    }
                    break;

                case PathMtuProbeOutcome.Unsupported:
                    stoppedWith = PathMtuVerdict.Unsupported;
                    break;
            }
        }

        // Discovered means the proven size stayed below the ceiling. If every probe passed up to
        // the ceiling, the verdict is CeilingReached. If nothing above 68 passed, proven stays 68
        // and the verdict is Discovered.
        PathMtuVerdict verdict = stoppedWith
            ?? (proven < ceiling ? PathMtuVerdict.Discovered : PathMtuVerdict.CeilingReached);

        _logger.LogDebug(
            "PMTUD: {Ip} {Verdict}: floor {Proven}, refused at {TooBig}, unanswered {Unanswered}, ceiling {Ceiling}, {Probes} probes",
            targetIp, verdict, proven, smallestTooBig, unanswered, ceiling, probes.Count);

        string summary = verdict == PathMtuVerdict.Unsupported ? "sized DF probes unsupported on this host" : "";
        // The RTT and TTL come from the 68-byte reachability probe, not from the ladder probes.
        return new PathMtuResult(verdict, ceiling, proven, smallestTooBig, unanswered, fragmentingHop, probes, check.RttMs, check.Ttl, summary);
    }
}
