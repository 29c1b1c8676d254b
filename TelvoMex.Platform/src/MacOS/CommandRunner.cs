namespace TelvoMex.Platform.MacOS;

/// <summary>
/// Runs a command with its arguments and returns its outcome.
/// </summary>
internal delegate Task<CommandOutcome> CommandRunner(string fileName, string arguments, CancellationToken ct);
