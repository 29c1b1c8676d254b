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
    /// <summary>The OS accepted the launch: the installer is running. The current process
    /// shows no success state and does nothing else — a restart or service stop kills the app that would
    /// be reporting it.</summary>
    Launched,
    DigestMismatch,
    SignatureInvalid,
    UntrustedSigner,
    ImageNotVerified,

    /// <summary>The request never became a process: the package is missing, a verb is
    /// missing, or a command is unrunnable. <see cref="InstallerLaunchResult.Detail"/>
    /// carries the cause for the support bundle.</summary>
    LaunchFailed,
    NotSupported
}
