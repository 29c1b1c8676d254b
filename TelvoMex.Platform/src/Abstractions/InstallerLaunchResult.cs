namespace TelvoMex.Platform.Abstractions;

/// <summary>
/// The result of handing an installer to the OS. <b>No fake success</b>:
/// <see cref="InstallerLaunchOutcome.Launched"/> claims that the PROCESS STARTED under the named
/// identity — never that the install succeeded — and a declined prompt or a refused handshake is
/// <see cref="InstallerLaunchOutcome.LaunchFailed"/> (or the named refusal), whatever the detail says.
/// </summary>
public sealed record InstallerLaunchResult(InstallerLaunchOutcome Outcome, string? Detail = null);
