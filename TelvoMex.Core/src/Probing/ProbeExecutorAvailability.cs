namespace TelvoMex.Core.Probing;

/// <summary>
/// What the trace knows about one probe mode, kept immutable so everything the engine panel
/// shows reads one value that is honest for the machine that produced it.
/// </summary>
public sealed record ProbeExecutorAvailability
{
    /// <param name="Mode">The mode this availability describes.</param>
    /// <param name="Readiness">The state being reported.</param>
    /// <param name="Reason">Single line: why, once, no
    /// matter how many things in the panel depend on the mode.</param>
    /// <param name="Remedy">The remedy to offer when there is one.</param>
    /// <param name="Instructions">Plain-sentence path forward.</param>
    /// <param name="Caveat">Statement that is true on the path that actually runs.</param>
    /// <param name="Target">The destination the refusal concerns, or <see langword="null"/>.</param>
    public ProbeExecutorAvailability(
        ProbeMode Mode,
        ProbeModeReadiness Readiness,
        string? Reason,
        string? Remedy,
        string? Instructions,
        string Caveat = "",
        string? Target = null)
    {
        // The properties are init-only rather than positional, so a factory can add CaveatHeadline
        // in an object initializer. A with-expression copy also works, and every instance stays
        // immutable.
        this.Mode = Mode;
        this.Readiness = Readiness;
        this.Reason = Reason;
        this.Remedy = Remedy;
        this.Instructions = Instructions;
        // Caveat defaults to empty, and Disclosure returns it unchanged for any available mode. So
        // Ready, and NotMeasured without a note, disclose an empty string.
        this.Caveat = Caveat;
        this.Target = Target;
        // CaveatHeadline is not a constructor parameter, so it is set here to keep the
        // non-nullable property from being null. ReadyWithCaveat's object initializer runs after
        // this line and overwrites it. Every other factory leaves it empty.
        this.CaveatHeadline = string.Empty;
    }

    /// <summary>The mode this availability describes.</summary>
    public ProbeMode Mode { get; init; }

    /// <summary>The state being reported.</summary>
    public ProbeModeReadiness Readiness { get; init; }

    /// <summary>Single line: why, once.</summary>
    public string? Reason { get; init; }

    /// <summary>The remedy to offer when there is one.</summary>
    public string? Remedy { get; init; }

    /// <summary>Plain-sentence path forward.</summary>
    public string? Instructions { get; init; }

    /// <summary>
    /// What runs in place of the requested measurement and what is lost on that path, or empty
    /// when nothing is.
    /// </summary>
    public string Caveat { get; init; } = string.Empty;

    /// <summary>
    /// The destination this availability is a refusal of, or
    /// <see langword="null"/> for the page-level report about the mode as a whole.
    /// </summary>
    public string? Target { get; init; }

    /// <summary>
    /// True unless the mode was refused; only a refusal is reported as unavailable.
    /// </summary>
    public bool Available => Readiness is not ProbeModeReadiness.Refused;

    /// <summary>Report availability with no caveat.</summary>
    public static ProbeExecutorAvailability Ready(ProbeMode mode)
        => new(mode, ProbeModeReadiness.Ready, null, null, null);

    /// <summary>Report availability with a caveat that runs in place of the mode.</summary>
    public static ProbeExecutorAvailability ReadyWithCaveat(
        ProbeMode mode,
        string measurement,
        string runningOn,
        string whatIsLost)
        => new(mode, ProbeModeReadiness.Ready, null, null, null,
            $"{measurement}, so TelvoMex is using {runningOn}. Hop discovery is unaffected. "
            + $"Not available on that path: {whatIsLost}.")
        {
            CaveatHeadline = $"{whatIsLost} are not available for traces on this computer. Help explains each one."
        };

    /// <summary>
    /// The bold lead-in of <see cref="Caveat"/>, in the vocabulary the engine panel uses.
    /// Empty for the platform that measures what the request asks for, since there is nothing
    /// to print above a fact that is true.
    /// </summary>
    public string CaveatHeadline { get; init; }

    /// <summary>Page-level report a mode is not measured, not degraded.</summary>
    public static ProbeExecutorAvailability NotMeasured(ProbeMode mode, string note = "")
        => new(mode, ProbeModeReadiness.NotMeasured, null, null, null, note);

    /// <summary>Page-level report that the mode is unavailable.</summary>
    public static ProbeExecutorAvailability Refused(ProbeExecutorUnavailableException refusal)
        => new(refusal.Mode, ProbeModeReadiness.Refused, refusal.Reason, refusal.Remedy, refusal.Instructions);

    /// <summary>Report that one probe is being refused, naming its destination.</summary>
    public static ProbeExecutorAvailability RefusedForTarget(
        ProbeExecutorUnavailableException refusal,
        string target)
        => new(refusal.Mode, ProbeModeReadiness.Refused, refusal.Reason, refusal.Remedy,
            refusal.Instructions, String.Empty, target);

    /// <summary>
    /// Engine panel's report. For an unavailable mode the reason and the next step shown
    /// together; for an available mode the caveat by itself.
    /// </summary>
    public string Disclosure => Available
        ? Caveat
        : Target is { Length: > 0 }
            ? $"No {ProbeExecutorUnavailableException.ModeLabel(Mode)} probe is reaching the wire for {Target}: {Reason}. {Instructions}"
            : $"{ProbeExecutorUnavailableException.ModeLabel(Mode)} probes cannot be sent on this host: {Reason}. {Instructions}";

    /// <summary>
    /// A record with an explicit constructor gets no generated Deconstruct, so this one is written
    /// out in constructor-parameter order. CaveatHeadline is not among its outputs. Rebuilding an
    /// instance from these seven values through the constructor gives an empty headline, even for a
    /// ReadyWithCaveat result.
    /// </summary>
    public void Deconstruct(
        out ProbeMode Mode,
        out ProbeModeReadiness Readiness,
        out string? Reason,
        out string? Remedy,
        out string? Instructions,
        out string Caveat,
        out string? Target)
    {
        Mode = this.Mode;
        Readiness = this.Readiness;
        Reason = this.Reason;
        Remedy = this.Remedy;
        Instructions = this.Instructions;
        Caveat = this.Caveat;
        Target = this.Target;
    }
}
