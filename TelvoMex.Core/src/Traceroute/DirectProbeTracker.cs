/*
 * Keeps, for each TTL, the last address that answered and how many timeouts followed it, so a
 * caller can tell when to send a direct echo to that address instead of another TTL-limited probe.
 * RecordResult creates and updates each TTL's state. ShouldDirectProbe and GetKnownIp read that
 * state, MarkDirectProbed records the outcome of a direct echo, GetDirectProbeResult reports that
 * outcome, and Reset drops everything.
 */
using Microsoft.Extensions.Logging;

namespace TelvoMex.Core.Traceroute;

/// <summary>
/// Counts consecutive timeouts per TTL and tells when a hop that once
/// answered should be probed directly.
/// </summary>
public sealed class DirectProbeTracker
{
    private readonly ILogger _logger;
    private readonly int _threshold;
    /// <summary>
    /// Keyed by TTL; an entry appears only on the first RecordResult for that TTL.
    /// </summary>
    private readonly Dictionary<int, HopState> _hopStates = new();

    public DirectProbeTracker(ILogger logger, int consecutiveTimeoutThreshold = 10)
    {
        _logger = logger;
        _threshold = consecutiveTimeoutThreshold;
    }

    public void RecordResult(int ttl, string? responderIp, bool isTimeout)
    {
        if (!_hopStates.TryGetValue(ttl, out HopState? state))
        {
            state = new HopState();
            _hopStates[ttl] = state;
        }

        // A result counts as an answer only when it is not a timeout and names a responder;
        // anything else adds to the timeout streak. An answer also clears the attempted flag, so
        // the hop can be direct-probed again after a later streak.
        if (!isTimeout && responderIp is not null)
        {
            state.KnownIp = responderIp;
            state.ConsecutiveTimeouts = 0;
            state.DirectProbeAttempted = false;
            return;
        }

        state.ConsecutiveTimeouts++;
        // Equality rather than >= logs once per streak: with the default threshold of 10, the
        // tenth timeout logs and the eleventh does not.
        if (state.ConsecutiveTimeouts == _threshold && state.KnownIp is not null)
        {
            _logger.LogInformation(
                "DirectProbe: TTL {Ttl} ({Ip}) has {Count} consecutive timeouts — eligible for direct probe",
                ttl, state.KnownIp, state.ConsecutiveTimeouts);
        }
    }

    public bool ShouldDirectProbe(int ttl)
    {
        if (!_hopStates.TryGetValue(ttl, out HopState? state))
            return false;

        // Stays true from the threshold onward until MarkDirectProbed sets the attempted flag.
        return state.ConsecutiveTimeouts >= _threshold && state.KnownIp is not null && !state.DirectProbeAttempted;
    }

    public string? GetKnownIp(int ttl)
    {
        if (!_hopStates.TryGetValue(ttl, out HopState? state))
            return null;

        return state.KnownIp;
    }

    public void MarkDirectProbed(int ttl, bool success, double? rttMs)
    {
        // A TTL never passed to RecordResult is ignored, with nothing stored or logged.
        if (_hopStates.TryGetValue(ttl, out HopState? state))
        {
            state.DirectProbeAttempted = true;
            state.DirectProbeSucceeded = success;
            state.DirectProbeRttMs = rttMs;
            _logger.LogInformation(
                "DirectProbe: TTL {Ttl} ({Ip}) — {Result} {Rtt}",
                ttl,
                state.KnownIp,
                success ? "REACHABLE via direct echo" : "UNREACHABLE",
                rttMs.HasValue ? $"({rttMs.Value:F1}ms)" : "");
        }
    }

    public (bool Attempted, bool Succeeded, double? RttMs) GetDirectProbeResult(int ttl)
    {
        if (!_hopStates.TryGetValue(ttl, out HopState? state))
            return (false, false, null);

        return (state.DirectProbeAttempted, state.DirectProbeSucceeded, state.DirectProbeRttMs);
    }

    public void Reset()
    {
        _hopStates.Clear();
    }

    private sealed class HopState
    {
        public string? KnownIp;
        public int ConsecutiveTimeouts;
        public bool DirectProbeAttempted;
        public bool DirectProbeSucceeded;
        public double? DirectProbeRttMs;
    }
}
