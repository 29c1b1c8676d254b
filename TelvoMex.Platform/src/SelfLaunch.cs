using System.Diagnostics;
using System.Reflection;
using TelvoMex.Platform.Abstractions;

namespace TelvoMex.Platform;

/// <summary>
/// Finding this application's own executable and starting a second copy of it, shared by the
/// new-instance, elevation and installer paths of every OS.
/// </summary>
internal static class SelfLaunch
{
    /// <summary>How long a started child must stay alive before the launch counts as started.</summary>
    internal static readonly TimeSpan SurvivalWindow = TimeSpan.FromMilliseconds(1500);

    /// <summary>
    /// The executable that starts this application: the process's own image, or — when it runs under the
    /// <c>dotnet</c> host — the app host beside the entry assembly.
    /// </summary>
    public static bool TryResolveExecutable(out string exePath, out string? failureReason)
    {
        exePath = string.Empty;
        failureReason = null;
        var processPath = Environment.ProcessPath;
        if (string.IsNullOrEmpty(processPath))
        {
            failureReason = "the path of the running executable could not be read.";
            return false;
        }

        var hostName = Path.GetFileNameWithoutExtension(processPath);
        if (!hostName.Equals("dotnet", StringComparison.OrdinalIgnoreCase))
        {
            exePath = processPath;
            return true;
        }

        // Under "dotnet TelvoMex.dll" the apphost, when it was built, sits beside the dll.
        var entry = Assembly.GetEntryAssembly()?.Location;
        if (!string.IsNullOrEmpty(entry))
        {
            var appHost = Path.ChangeExtension(entry, OperatingSystem.IsWindows() ? ".exe" : null);
            if (File.Exists(appHost))
            {
                exePath = appHost;
                return true;
            }
        }

        failureReason = "this copy runs under the dotnet host and no application executable was found beside it.";
        return false;
    }

    /// <summary>
    /// Waits <see cref="SurvivalWindow"/> and reports a child that already exited as a failed launch.
    /// </summary>
    public static async Task<NewInstanceResult> ConfirmStillRunningAsync(Process child)
    {
        ArgumentNullException.ThrowIfNull(child);
        using var window = new CancellationTokenSource(SurvivalWindow);
        try
        {
            await child.WaitForExitAsync(window.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Still running at the end of the window: the launch took.
            return NewInstanceResult.Ok();
        }
        catch (InvalidOperationException)
        {
            // No handle to wait on (a shell hand-off that reused a running process): nothing says it died.
            return NewInstanceResult.Ok();
        }

        string code;
        try
        {
            code = child.ExitCode.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        catch (InvalidOperationException)
        {
            code = "unknown";
        }

        return NewInstanceResult.Failed($"the new process exited at once (exit code {code}).");
    }

    /// <summary>Starts a separate copy of this application with <paramref name="arguments"/>.</summary>
    public static async Task<NewInstanceResult> StartNewInstanceAsync(IReadOnlyList<string> arguments)
    {
        if (!TryResolveExecutable(out var exePath, out var failureReason))
        {
            return NewInstanceResult.Failed(failureReason!);
        }

        try
        {
            var psi = new ProcessStartInfo(exePath)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(exePath) ?? string.Empty,
            };
            foreach (var argument in arguments)
            {
                psi.ArgumentList.Add(argument);
            }

            using var child = Process.Start(psi);
            if (child is null)
            {
                return NewInstanceResult.Failed("the operating system did not start the new process.");
            }

            return await ConfirmStillRunningAsync(child).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            return NewInstanceResult.Failed($"{ex.GetType().Name}: {ex.Message}");
        }
    }
}
