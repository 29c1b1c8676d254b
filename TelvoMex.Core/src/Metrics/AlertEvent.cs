namespace TelvoMex.Core.Alerts;

/// <summary>
/// One raised alert, as <see cref="AlertEngine.AlertRaised"/> hands it out.
/// </summary>
/// <param name="Timestamp">When the alert was raised (UTC).</param>
/// <param name="Subject">The target (and hop) it concerns.</param>
/// <param name="RuleKey">The rule that fired: rtt, link-loss, jitter, delta-latency, new-path or unusual-icmp.</param>
/// <param name="Severity">How serious it is.</param>
/// <param name="Title">Short heading for a notification.</param>
/// <param name="Description">One sentence with the measured value and the threshold.</param>
public sealed record AlertEvent(
    DateTimeOffset Timestamp,
    AlertSubject Subject,
    string RuleKey,
    AlertSeverity Severity,
    string Title,
    string Description)
{
    /// <inheritdoc/>
    public override string ToString() => $"[{Severity}] {Title}: {Description}";
}
