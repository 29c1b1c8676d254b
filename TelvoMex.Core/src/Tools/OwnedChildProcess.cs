using System.Diagnostics;

namespace TelvoMex.Core.Tools;

/// <summary>
/// A child process this application started and answers for: it is killed, with any children of
/// its own, when the token given to <see cref="Start"/> is cancelled or when this object is
/// disposed before it has exited — so a tool that hangs never outlives the probe that ran it.
/// </summary>
public sealed class OwnedChildProcess : IDisposable
{
    private readonly Process _process;
    private readonly CancellationTokenRegistration _killOnCancel;

    private OwnedChildProcess(Process process, CancellationToken ct)
    {
        _process = process;
        // Registered after the start, so a cancellation that already happened kills at once.
        _killOnCancel = ct.Register(static state => KillQuietly((Process)state!), process);
    }

    /// <summary>
    /// Starts <paramref name="startInfo"/> and takes ownership of the child.
    /// </summary>
    /// <exception cref="OperationCanceledException"><paramref name="ct"/> was cancelled before the start.</exception>
    /// <exception cref="InvalidOperationException">The OS started no process.</exception>
    public static OwnedChildProcess Start(ProcessStartInfo startInfo, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(startInfo);
        ct.ThrowIfCancellationRequested();

        var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException($"'{startInfo.FileName}' did not start a process.");
        return new OwnedChildProcess(process, ct);
    }

    /// <summary>The child's standard output; needs <see cref="ProcessStartInfo.RedirectStandardOutput"/>.</summary>
    public StreamReader StandardOutput => _process.StandardOutput;

    /// <summary>The child's standard error; needs <see cref="ProcessStartInfo.RedirectStandardError"/>.</summary>
    public StreamReader StandardError => _process.StandardError;

    /// <summary>The child's exit code, once it has exited.</summary>
    public int ExitCode => _process.ExitCode;

    /// <summary>Waits for the child to exit; a cancelled wait leaves the child to <see cref="Dispose"/>.</summary>
    public Task WaitForExitAsync(CancellationToken ct) => _process.WaitForExitAsync(ct);

    /// <summary>Kills the child and its descendants if it is still running, then releases it.</summary>
    public void Dispose()
    {
        _killOnCancel.Dispose();
        KillQuietly(_process);
        _process.Dispose();
    }

    private static void KillQuietly(Process process)
    {
        try
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
            }
        }
        catch (InvalidOperationException)
        {
            // Exited between the check and the kill.
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Not ours to kill any more, or already gone.
        }
    }
}
