namespace TelvoMex.Platform;

/// <summary>
/// What was found on this machine about how the running copy was installed, for <see cref="InstallEditionRule"/>.
/// </summary>
public sealed record InstallEditionEvidence
{
    /// <param name="portableMarkerPresent">A <c>portable.marker</c> file sits beside the application files.</param>
    /// <param name="currentUserKeyPresent">The installer's uninstall key exists in the current user's hive.</param>
    /// <param name="currentUserInstallDir">The install folder that key names, if any.</param>
    /// <param name="localMachineKeyPresent">The installer's uninstall key exists in the machine hive.</param>
    /// <param name="localMachineInstallDir">The install folder that key names, if any.</param>
    /// <param name="runningExecutableDir">The folder the running executable was started from.</param>
    public InstallEditionEvidence(
        bool portableMarkerPresent,
        bool currentUserKeyPresent,
        string? currentUserInstallDir,
        bool localMachineKeyPresent,
        string? localMachineInstallDir,
        string runningExecutableDir)
    {
        PortableMarkerPresent = portableMarkerPresent;
        CurrentUserKeyPresent = currentUserKeyPresent;
        CurrentUserInstallDir = currentUserInstallDir;
        LocalMachineKeyPresent = localMachineKeyPresent;
        LocalMachineInstallDir = localMachineInstallDir;
        RunningExecutableDir = runningExecutableDir;
    }

    public bool PortableMarkerPresent { get; }
    public bool CurrentUserKeyPresent { get; }
    public string? CurrentUserInstallDir { get; }
    public bool LocalMachineKeyPresent { get; }
    public string? LocalMachineInstallDir { get; }
    public string RunningExecutableDir { get; }
}
