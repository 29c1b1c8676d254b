namespace TelvoMex.Platform.Abstractions;

/// <summary>The outcome of one installer handoff (D264). Kept next to <see cref="IInstallerLauncher"/>:
/// it is one of the launcher's value records.</summary>
public enum InstallerLaunchOutcome
{
    /// <summary>The OS accepted the launch: the installer is running under SYSTEM. The current process
    /// shows no success state and does nothing else — a restart or service stop kills the app that would
    /// be reporting it (D264).</summary>
    Launched,

    /// <summary>The request never became a process: the package is missing or unsigned, a verb is
    /// missing, the elevated-add path is unavailable, or a command is unrunnable. <see cref="InstallerLaunchResult.Detail"/>
    /// carries the cause for the support bundle (D257).</summary>
    Failed,
}

/// <summary>
/// The result of handing an installer to the OS. <b>No fake success</b> (D264):
/// <see cref="InstallerLaunchOutcome.Launched"/> claims that the PROCESS STARTED under the named
/// identity — never that the install succeeded — and a declined prompt or a refused handshake is
/// <see cref="InstallerLaunchOutcome.Failed"/>, whatever the detail says.
/// </summary>
public sealed record InstallerLaunchResult(InstallerLaunchOutcome Outcome, string? Detail = null);
