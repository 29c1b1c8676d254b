using System.ComponentModel;
using System.Diagnostics;

namespace TelvoMex.Platform.MacOS;

/// <summary>
/// The <see cref="CommandRunner"/> that really starts the tool: a child process with its output captured,
/// killed when it outlives <see cref="Timeout"/>.
/// </summary>
internal static class ProcessCommandRunner
{
    /// <summary>How long a system tool may run before it is killed and reported as timed out.</summary>
    internal static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    /// <summary>The runner the platform services hand to their readers.</summary>
    public static CommandRunner Instance { get; } = RunAsync;

    public static async Task<CommandOutcome> RunAsync(string fileName, string arguments, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(fileName, arguments)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = false,
            CreateNoWindow = true,
        };
        // The tools' output is parsed, so it must not be translated.
        psi.Environment["LC_ALL"] = "C";

        using var process = new Process { StartInfo = psi };
        try
        {
            if (!process.Start())
            {
                return CommandOutcome.NotStarted;
            }
        }
        catch (Win32Exception)
        {
            return CommandOutcome.NotStarted;
        }

        var stdout = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
        var stderr = process.StandardError.ReadToEndAsync(CancellationToken.None);
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(Timeout);
        try
        {
            await process.WaitForExitAsync(limit.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            try
            {
                process.Kill(entireProcessTree: true);
            }
            catch (InvalidOperationException)
            {
                // It exited between the timeout and the kill.
            }

            ct.ThrowIfCancellationRequested();
            return CommandOutcome.TimedOut(Timeout);
        }

        return CommandOutcome.Ran(process.ExitCode, await stdout.ConfigureAwait(false), await stderr.ConfigureAwait(false));
    }
}
