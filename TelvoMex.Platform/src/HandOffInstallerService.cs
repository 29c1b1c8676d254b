using TelvoMex.Core.Updates;
using TelvoMex.Platform.Abstractions;

namespace TelvoMex.Platform;

/// <summary>
/// The installer service of the systems whose updates are handed to the user rather than run (macOS,
/// Linux): the download is verified and left where it is, and nothing is started.
/// </summary>
/// <remarks>
/// These builds ship as archives (<see cref="UpdateAssetHandling.SaveAndHandOff"/>), so there is no
/// installer registration to find: the edition comes from the same rule Windows uses, with no uninstall
/// keys as evidence. A verified download is reported as <see cref="InstallerLaunchOutcome.NotSupported"/>
/// with where it lies — the truth, since nothing was launched; a download whose digest does not match is
/// deleted.
/// </remarks>
public sealed class HandOffInstallerService : IInstallerService
{
    /// <inheritdoc />
    public InstallEdition DetectInstallEdition()
    {
        try
        {
            return InstallEditionRule.Decide(new InstallEditionEvidence(
                portableMarkerPresent: File.Exists(Path.Combine(AppContext.BaseDirectory, "portable.marker")),
                currentUserKeyPresent: false,
                currentUserInstallDir: null,
                localMachineKeyPresent: false,
                localMachineInstallDir: null,
                runningExecutableDir: Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory));
        }
        catch (Exception)
        {
            return InstallEdition.Unknown;
        }
    }

    /// <inheritdoc />
    public async Task<InstallerLaunchResult> VerifyAndLaunchAsync(string installerPath, Sha256Digest expectedSha256, CancellationToken cancellationToken)
    {
        if (expectedSha256 is null)
        {
            return new InstallerLaunchResult(InstallerLaunchOutcome.LaunchFailed,
                "no download digest was supplied, so the download cannot be vouched for");
        }

        if (!File.Exists(installerPath))
        {
            return new InstallerLaunchResult(InstallerLaunchOutcome.LaunchFailed, "the downloaded update is no longer on disk");
        }

        bool matches;
        await using (var stream = new FileStream(installerPath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true))
        {
            cancellationToken.ThrowIfCancellationRequested();
            matches = Sha256Digest.Of(stream).Matches(expectedSha256);
        }

        if (!matches)
        {
            try
            {
                File.Delete(installerPath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A file that will not delete now is one the next run can delete.
            }

            return new InstallerLaunchResult(InstallerLaunchOutcome.DigestMismatch, null);
        }

        return new InstallerLaunchResult(InstallerLaunchOutcome.NotSupported,
            $"this system installs updates by hand: the verified download is at {installerPath}");
    }
}
