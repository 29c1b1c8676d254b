using System.Diagnostics;

namespace TelvoMex.Platform.Windows;

/// <summary>
/// The outcome of one attempt to start a program, with the started child if there is one, a description,
/// and any native error or refused exit code.
/// </summary>
internal sealed record PinnedLaunchResult(
    PinnedLaunchOutcome Outcome,
    Process? Child,
    string Detail,
    int? NativeError = null,
    uint? RefusedExitCode = null);
