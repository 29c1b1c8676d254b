// Stand-in for NordeRix.Argus (the maker's update-check client, not served by any registry):
// the outcome of one check.
namespace NordeRix.Argus;

public enum UpdateCheckStatus
{
    /// <summary>The server's newest release is not newer than the running version.</summary>
    UpToDate,
    /// <summary>The server offers a newer release.</summary>
    UpdateAvailable,
    /// <summary>The policy refused the check; no request was sent.</summary>
    Disabled,
    /// <summary>The request failed or the answer could not be read.</summary>
    Failed,
}

/// <summary>
/// What one check found. <see cref="LatestVersion"/> and <see cref="DownloadUrl"/> are set when
/// the server answered; <see cref="Error"/> when it did not. <see cref="Downloads"/> is the
/// release's asset map (asset name → download link) and <see cref="Sha256"/> the published digest
/// of each asset (asset name → lowercase hex), when the release document carries them.
/// </summary>
public sealed record UpdateCheckResult(
    UpdateCheckStatus Status,
    string CurrentVersion,
    string? LatestVersion = null,
    string? DownloadUrl = null,
    string? Notes = null,
    string? Error = null,
    IReadOnlyDictionary<string, string>? Downloads = null,
    IReadOnlyDictionary<string, string>? Sha256 = null)
{
    /// <summary>True when the server was reached and its answer read.</summary>
    public bool IsRoundTrip => Status is UpdateCheckStatus.UpToDate or UpdateCheckStatus.UpdateAvailable;
}
