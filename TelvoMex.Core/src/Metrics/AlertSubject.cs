namespace TelvoMex.Core.Alerts;

/// <summary>
/// What an alert is about: a trace or monitor target, optionally one hop on its path. Breach
/// counts are kept per subject, so two targets never share a streak.
/// </summary>
/// <param name="Target">The target the trace or monitor runs against.</param>
/// <param name="Ttl">The hop the metrics belong to, or null for the target as a whole.</param>
public sealed record AlertSubject(string Target, int? Ttl = null)
{
    /// <summary>The target as a whole.</summary>
    public static AlertSubject ForTarget(string target)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(target);
        return new AlertSubject(target);
    }

    /// <summary>One hop on the path to <paramref name="target"/>.</summary>
    public static AlertSubject ForHop(string target, int ttl)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(target);
        return new AlertSubject(target, ttl);
    }

    /// <inheritdoc/>
    public override string ToString() => Ttl is { } ttl ? $"{Target} hop {ttl}" : Target;
}
