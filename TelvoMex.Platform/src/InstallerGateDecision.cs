namespace TelvoMex.Platform;

/// <summary>
/// Outcome of the installer signature gate.
/// </summary>
public enum InstallerGateDecision
{
    /// <summary>
    /// The two refusals share their names with InstallerLaunchOutcome values.
    /// </summary>
    Approved,
    SignatureInvalid,
    UntrustedSigner,
}
