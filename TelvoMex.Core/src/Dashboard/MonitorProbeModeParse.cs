namespace TelvoMex.Core.Dashboard;

/// <summary>The result of understanding an operator's monitor-mode probe choice.</summary>
/// <remarks>
/// A refusal carries the reason it was refused, so a bad probe mode never looks like one that
/// was never chosen.
/// </remarks>
public readonly struct MonitorProbeModeParse : IEquatable<MonitorProbeModeParse>
{
    /// <summary>
    /// Only Honoured and Refused call this, so exactly one of Mode and Refusal is non-null for the
    /// values they build.
    /// </summary>
    private MonitorProbeModeParse(MonitorProbeMode? mode, string? refusal)
    {
        Mode = mode;
        Refusal = refusal;
    }

    /// <summary>The honoured probe mode, or <c>null</c> when it was refused.</summary>
    public MonitorProbeMode? Mode { get; }

    /// <summary>Why the probe mode could not be honoured, or <c>null</c> when it was.</summary>
    public string? Refusal { get; }

    /// <summary>Whether an operator's description could be honoured.</summary>
    [System.Diagnostics.CodeAnalysis.MemberNotNullWhen(true, nameof(Mode))]
    [System.Diagnostics.CodeAnalysis.MemberNotNullWhen(false, nameof(Refusal))]
    public bool IsHonoured => Mode is not null;

    /// <summary>Understanding that produced a probe mode.</summary>
    public static MonitorProbeModeParse Honoured(MonitorProbeMode mode)
    {
        // A null mode would read as not honoured with no refusal.
        ArgumentNullException.ThrowIfNull(mode);
        return new MonitorProbeModeParse(mode, null);
    }

    /// <summary>A probe mode looked at and not understood.</summary>
    public static MonitorProbeModeParse Refused(string refusal)
    {
        // IsHonoured being false promises a Refusal, so a blank reason is rejected.
        ArgumentException.ThrowIfNullOrWhiteSpace(refusal);
        return new MonitorProbeModeParse(null, refusal);
    }

    /// <inheritdoc />
    public bool Equals(MonitorProbeModeParse other) =>
        Equals(Mode, other.Mode) && string.Equals(Refusal, other.Refusal, StringComparison.Ordinal);

    /// <inheritdoc />
    public override bool Equals(object? obj) => obj is MonitorProbeModeParse other && Equals(other);

    /// <inheritdoc />
    public override int GetHashCode() => HashCode.Combine(Mode, Refusal);

    /// <summary>
    /// Modes compare by Kind and port only. Refusals compare ordinally.
    /// </summary>
    public static bool operator ==(MonitorProbeModeParse left, MonitorProbeModeParse right) => left.Equals(right);

    public static bool operator !=(MonitorProbeModeParse left, MonitorProbeModeParse right) => !left.Equals(right);
}
