namespace TelvoMex.Core.Updates;

/// <summary>
/// What the update check's destination decision produced.  It is
/// either a ready <see cref="UpdateStagingDirectory"/> for this attempt
/// or a refusal, whose reason is handed back for the check to log.
/// Refusals travel by value rather than by throwing.
/// </summary>
public sealed class UpdateStagingOutcome
{
    /// <summary>
    /// Only Ready and Refused call this constructor, so exactly one of Directory and Refusal is
    /// non-null.
    /// </summary>
    private UpdateStagingOutcome(UpdateStagingDirectory? directory, string? refusal)
    {
        Directory = directory;
        Refusal = refusal;
    }

    /// <summary>The ready directory, or null when refused.</summary>
    public UpdateStagingDirectory? Directory { get; }

    /// <summary>The refusal reason, or null when ready.</summary>
    public string? Refusal { get; }

    public static UpdateStagingOutcome Ready(UpdateStagingDirectory directory) =>
        new(directory ?? throw new ArgumentNullException(nameof(directory)), refusal: null);

    public static UpdateStagingOutcome Refused(string reason)
    {
        // A blank reason throws, so a refusal always has something for the log.
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        return new UpdateStagingOutcome(directory: null, reason);
    }
}
