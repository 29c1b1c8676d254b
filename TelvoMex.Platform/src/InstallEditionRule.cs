using TelvoMex.Core.Updates;

namespace TelvoMex.Platform;

/// <summary>
/// Decides the <see cref="InstallEdition"/> from <see cref="InstallEditionEvidence"/>: pure, so it can be
/// tested without a registry.
/// </summary>
/// <remarks>
/// An installation only counts when the running executable sits in the folder its uninstall key names:
/// a registered install elsewhere says nothing about the copy that is running. A portable marker wins
/// over everything, and a copy with no uninstall key at all is an unpacked archive — portable. A key that
/// exists but does not name the running folder is no evidence either way: <see cref="InstallEdition.Unknown"/>.
/// </remarks>
public static class InstallEditionRule
{
    public static InstallEdition Decide(InstallEditionEvidence evidence)
    {
        ArgumentNullException.ThrowIfNull(evidence);

        if (evidence.PortableMarkerPresent)
        {
            return InstallEdition.Portable;
        }

        // The per-user key is checked first: a per-user install is what a standard user can make.
        if (evidence.CurrentUserKeyPresent && SameFolder(evidence.CurrentUserInstallDir, evidence.RunningExecutableDir))
        {
            return InstallEdition.WindowsUser;
        }

        if (evidence.LocalMachineKeyPresent && SameFolder(evidence.LocalMachineInstallDir, evidence.RunningExecutableDir))
        {
            return InstallEdition.WindowsMachine;
        }

        return evidence.CurrentUserKeyPresent || evidence.LocalMachineKeyPresent
            ? InstallEdition.Unknown
            : InstallEdition.Portable;
    }

    /// <summary>Whether two folder paths name the same folder, ignoring case and a trailing separator.</summary>
    private static bool SameFolder(string? installDir, string runningDir)
    {
        if (string.IsNullOrWhiteSpace(installDir) || string.IsNullOrWhiteSpace(runningDir))
        {
            return false;
        }

        try
        {
            return string.Equals(
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(installDir)),
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(runningDir)),
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return false;
        }
    }
}
