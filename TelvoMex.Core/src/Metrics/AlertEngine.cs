using System.Globalization;
using Microsoft.Extensions.Logging;
using TelvoMex.Core.Dashboard;
using TelvoMex.Core.PathAnalysis;
using TelvoMex.Core.Settings;

namespace TelvoMex.Core.Alerts;

/// <summary>
/// Turns metric snapshots into alerts. A metric alerts only after it has breached its level on
/// the configured number of consecutive evaluations, once per streak; one evaluation below the
/// level ends the streak, and the next streak alerts afresh. New paths and unusual ICMP are
/// announced as they are seen, when the thresholds ask for them.
/// </summary>
public sealed class AlertEngine
{
    private const string RttRule = "rtt";
    private const string LinkLossRule = "link-loss";
    private const string JitterRule = "jitter";
    private const string DeltaLatencyRule = "delta-latency";

    private readonly AlertThresholds _thresholds;
    private readonly ILogger _logger;
    private readonly object _lock = new();

    /// <summary>Current breach streak per subject and rule.</summary>
    private readonly Dictionary<(AlertSubject Subject, string Rule), int> _streaks = new();

    /// <param name="thresholds">The levels and consecutive counts.</param>
    /// <param name="logger">Alert log.</param>
    public AlertEngine(AlertThresholds thresholds, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(thresholds);
        ArgumentNullException.ThrowIfNull(logger);
        _thresholds = thresholds;
        _logger = logger;
    }

    /// <summary>
    /// The session engine: warning levels and the breach count from the saved alert settings.
    /// </summary>
    public AlertEngine(ISettingsStore settings, ILogger<AlertEngine> logger)
        : this(FromSettings(settings.Current.AlertThresholds), logger)
    {
    }

    /// <summary>Raised for every alert, on the evaluating thread.</summary>
    public event EventHandler<AlertEvent>? AlertRaised;

    /// <summary>
    /// Evaluates one snapshot for <paramref name="subject"/>. RTT is the window average (else the
    /// last), link loss the attributed link loss (else the window loss), and the latency step the
    /// change from <paramref name="previous"/> when given, else the hop's delta to the hop before.
    /// </summary>
    public void Evaluate(AlertSubject subject, HopMetricsSnapshot snapshot, HopMetricsSnapshot? previous = null)
    {
        ArgumentNullException.ThrowIfNull(subject);
        ArgumentNullException.ThrowIfNull(snapshot);

        double? rtt = snapshot.AvgRttMs ?? snapshot.LastRttMs;
        double? loss = snapshot.LinkLossPercent ?? (snapshot.WindowSent > 0 ? snapshot.WindowLossPercent : null);
        double? step = previous is not null
            ? (snapshot.AvgRttMs - previous.AvgRttMs) is { } change ? Math.Abs(change) : null
            : snapshot.DeltaLatencyMs;

        Check(subject, RttRule, "High latency", "RTT", "ms", rtt, _thresholds.RttMs, _thresholds.RttConsecutive);
        Check(subject, LinkLossRule, "Packet loss", "loss", "%", loss, _thresholds.LinkLossPercent, _thresholds.LinkLossConsecutive);
        Check(subject, JitterRule, "High jitter", "jitter", "ms", snapshot.JitterMs, _thresholds.JitterMs, _thresholds.JitterConsecutive);
        Check(subject, DeltaLatencyRule, "Latency change", "latency change", "ms", step, _thresholds.DeltaLatencyMs, _thresholds.DeltaLatencyConsecutive);
    }

    /// <summary>Announces a path not seen before on the trace to <paramref name="target"/>.</summary>
    public void NotifyNewPath(string target, PathIdentity path)
    {
        ArgumentNullException.ThrowIfNull(path);
        if (!_thresholds.NotifyNewPath) return;
        var hops = string.Join(" → ", path.HopSequence.Select(h => h ?? "*"));
        Raise(new AlertEvent(DateTimeOffset.UtcNow, AlertSubject.ForTarget(target), "new-path", AlertSeverity.Info,
            "New path", $"path {path.PathId} to {target}: {hops}"));
    }

    /// <summary>Announces an ICMP answer that is neither Time Exceeded nor Echo Reply.</summary>
    public void NotifyUnusualIcmp(string target, int ttl, byte icmpType, byte icmpCode, string description)
    {
        if (!_thresholds.NotifyUnusualIcmp) return;
        Raise(new AlertEvent(DateTimeOffset.UtcNow, AlertSubject.ForHop(target, ttl), "unusual-icmp", AlertSeverity.Warning,
            "Unusual ICMP", $"hop {ttl} toward {target} answered ICMP type {icmpType} code {icmpCode}: {description}"));
    }

    private void Check(AlertSubject subject, string rule, string title, string metric, string unit,
        double? value, double? level, int? consecutive)
    {
        if (level is not { } threshold) return;

        int needed = Math.Max(1, consecutive ?? 1);
        bool fire;
        lock (_lock)
        {
            var key = (subject, rule);
            if (value is not { } v || v < threshold)
            {
                // A missing value or one below the level ends the streak.
                _streaks.Remove(key);
                return;
            }
            int streak = _streaks.TryGetValue(key, out var s) ? s + 1 : 1;
            _streaks[key] = streak;
            fire = streak == needed;
        }

        if (!fire) return;
        var text = string.Create(CultureInfo.InvariantCulture,
            $"{subject}: {metric} {value:0.#}{unit} at or above {threshold:0.#}{unit} for {needed} consecutive sample(s)");
        Raise(new AlertEvent(DateTimeOffset.UtcNow, subject, rule, AlertSeverity.Warning, title, text));
    }

    private void Raise(AlertEvent alert)
    {
        _logger.LogInformation("Alert {Rule} for {Subject}: {Description}", alert.RuleKey, alert.Subject, alert.Description);
        AlertRaised?.Invoke(this, alert);
    }

    internal static AlertThresholds FromSettings(AlertThresholdsSettings s) => new()
    {
        RttMs = s.RttWarningMs,
        RttConsecutive = s.ConsecutiveBreaches,
        LinkLossPercent = s.LossWarningPercent,
        LinkLossConsecutive = s.ConsecutiveBreaches,
        JitterMs = s.JitterWarningMs,
        JitterConsecutive = s.ConsecutiveBreaches,
    };
}
