using System.Diagnostics;
using System.IO;
using TelvoMex.Core.Updates;
using TelvoMex.Platform.Abstractions;
using Microsoft.Win32;

namespace TelvoMex.Platform.Windows;

/// <summary>
/// Detects whether this image is the Inno installation the updater serves, and starts one
/// it has verified.
///
/// <para>Detection looks for the .iss AppId uninstall key in both hives and both registry
/// views.</para>
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsInstallerService : IInstallerService
{
    /// <summary>The uninstall subkey Inno Setup writes for the .iss AppId.</summary>
    internal const string InnoUninstallSubKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{B8A3D2E1-7F4C-4A9B-8D6E-2C1F0A5B9E7D}_is1";

    /// <inheritdoc />
    public InstallEdition DetectInstallEdition()
    {
        // Any failure in reading the evidence yields Unknown rather than a guessed edition.
        try
        {
            (bool currentUser, string? currentUserDir) = ProbeInnoKey(RegistryHive.CurrentUser);
            (bool localMachine, string? localMachineDir) = ProbeInnoKey(RegistryHive.LocalMachine);

            InstallEditionEvidence evidence = new(
                portableMarkerPresent: HasPortableMarker(),
                currentUserKeyPresent: currentUser,
                currentUserInstallDir: currentUserDir,
                localMachineKeyPresent: localMachine,
                localMachineInstallDir: localMachineDir,
                runningExecutableDir: Path.GetDirectoryName(Environment.ProcessPath)
                    ?? AppContext.BaseDirectory);

            return InstallEditionRule.Decide(evidence);
        }
        catch
        {
            // Detection that cannot even see the process path or the registry is no
            // evidence either way.
            return InstallEdition.Unknown;
        }
    }

    private static bool HasPortableMarker()
    {
        try
        {
            // The marker is looked for beside the application files, not in the working directory.
            return File.Exists(Path.Combine(AppContext.BaseDirectory, "portable.marker"));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Both registry views are read: a 32-bit installer on a 64-bit machine writes
    /// to the 32-bit view, and the executable's own bitness says nothing about which
    /// view the installer used.</summary>
    private static (bool Present, string? InstallDir) ProbeInnoKey(RegistryHive hive)
    {
        // The 64-bit view is tried first; the first view that holds the key wins.
        foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view);
                using RegistryKey? key = baseKey.OpenSubKey(InnoUninstallSubKey);
                if (key is null)
                {
                    continue;
                }

                // A present key with no InstallLocation string still counts as present, with a
                // null directory.
                return (true, key.GetValue("InstallLocation") as string);
            }
            catch
            {
                // A view that cannot be opened answers nothing; the other view may still.
            }
        }

        return (false, null);
    }

    /// <inheritdoc />
    public async Task<InstallerLaunchResult> VerifyAndLaunchAsync(
        string installerPath,
        Sha256Digest expectedSha256,
        CancellationToken cancellationToken)
    {
        try
        {
            // The check is kept even though the parameter is non-nullable, since callers can still
            // pass null.
            if (expectedSha256 is null)
            {
                // No independent checksum, no automatic execution: with no expected digest
                // there is nothing for the installer to be verified against.
                DeleteQuietly(installerPath);
                return new InstallerLaunchResult(
                    InstallerLaunchOutcome.LaunchFailed,
                    "no download digest was supplied, so the installer was not run");
            }

            // A missing file is not deleted again; there is nothing to remove.
            if (!File.Exists(installerPath))
            {
                return new InstallerLaunchResult(
                    InstallerLaunchOutcome.LaunchFailed,
                    "the downloaded installer is no longer on disk");
            }

            // Last cancellation check; past this point the installer is verified and
            // started from the same pinned handle.
            if (cancellationToken.IsCancellationRequested)
            {
                DeleteQuietly(installerPath);
                return new InstallerLaunchResult(
                    InstallerLaunchOutcome.LaunchFailed,
                    "the update was cancelled before the installer was verified or started");
            }

            // One handle carries verification AND launch (PinnedImageLaunch): the
            // verified bytes are the bytes that run.
            using FileStream pin = new(installerPath, FileMode.Open, FileAccess.Read, FileShare.Read);

            // Hashing reads the stream to its end; later calls are given the handle, not this
            // stream position.
            if (!Sha256Digest.Of(pin).Matches(expectedSha256))
            {
                // The bytes are not the bytes the manifest named.
                pin.Dispose();
                DeleteQuietly(installerPath);
                return new InstallerLaunchResult(InstallerLaunchOutcome.DigestMismatch, null);
            }

            // The embedded signature is checked in addition to the digest.
            AuthenticodeVerdict signature =
                WindowsAuthenticodeInspector.Inspect(pin.SafeFileHandle, installerPath);

            InstallerGateDecision gateDecision = InstallerGate.Decide(signature);
            // Any other gate decision lets the launch go ahead.
            if (gateDecision is InstallerGateDecision.SignatureInvalid or InstallerGateDecision.UntrustedSigner)
            {
                // Removing the file means a restarted client re-offers the update.
                pin.Dispose();
                DeleteQuietly(installerPath);

                return gateDecision switch
                {
                    InstallerGateDecision.SignatureInvalid => new InstallerLaunchResult(
                        InstallerLaunchOutcome.SignatureInvalid, signature.Detail),
                    _ => new InstallerLaunchResult(
                        InstallerLaunchOutcome.UntrustedSigner,
                        signature.SignerCommonName ?? "(no signer name)"),
                };
            }

            // The launch is pinned to the verified bytes through the handle above, so the
            // file cannot be substituted between verification and process creation.
            PinnedLaunchResult pinnedLaunch = PinnedImageLaunch.Start(
                pin.SafeFileHandle,
                installerPath,
                Environment.SystemDirectory);

            // A Started outcome without a Process object is treated as a failure as well.
            if (pinnedLaunch.Outcome != PinnedLaunchOutcome.Started || pinnedLaunch.Child is not Process process)
            {
                pin.Dispose();

                // ImageNotVerified is reported apart from a generic launch failure.
                DeleteQuietly(installerPath);
                return new InstallerLaunchResult(
                    pinnedLaunch.Outcome == PinnedLaunchOutcome.ImageNotVerified
                        ? InstallerLaunchOutcome.ImageNotVerified
                        : InstallerLaunchOutcome.LaunchFailed,
                    pinnedLaunch.Detail ?? "the operating system did not start the installer");
            }

            // Disposing the Process object only releases our handle; the installer keeps running.
            using (process)
            {
                NewInstanceResult confirmation =
                    await SelfLaunch.ConfirmStillRunningAsync(process).ConfigureAwait(false);

                if (!confirmation.Success)
                {
                    pin.Dispose();
                    DeleteQuietly(installerPath);
                    return new InstallerLaunchResult(
                        InstallerLaunchOutcome.LaunchFailed, confirmation.FailureReason);
                }
            }

            // The downloaded file is kept on success, since the running installer is using it.
            return new InstallerLaunchResult(InstallerLaunchOutcome.Launched, null);
        }
        catch (Exception ex)
        {
            // Any unexpected failure removes the download, so a retry starts from a fresh copy.
            DeleteQuietly(installerPath);
            return new InstallerLaunchResult(
                InstallerLaunchOutcome.LaunchFailed, $"{ex.GetType().Name}: {ex.Message}");
        }
    }

    private static void DeleteQuietly(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // A file that will not delete is one the next run can delete.
        }
    }
}
