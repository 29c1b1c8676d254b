using TelvoMex.Core.Updates;

namespace TelvoMex.Platform.Abstractions;

/// <summary>
/// Detects the packaging origin and verifies installer trust before launching an installer.
/// </summary>
public interface IInstallerService
{
    /// <summary>
    /// Classifies how this process was installed.
    /// </summary>
    InstallEdition DetectInstallEdition();

    /// <summary>
    /// Takes the expected SHA-256 of an already-downloaded file. The outcome values name the check
    /// or step that ended the attempt.
    /// </summary>
    Task<InstallerLaunchResult> VerifyAndLaunchAsync(string installerPath, Sha256Digest expectedSha256, CancellationToken cancellationToken);
}

/// <summary>
/// Outcome of verifying and launching an already-downloaded installer.
/// </summary>
public enum InstallerLaunchOutcome
{
    Launched,
    DigestMismatch,
    SignatureInvalid,
    UntrustedSigner,
    ImageNotVerified,
    LaunchFailed,
    NotSupported
}
