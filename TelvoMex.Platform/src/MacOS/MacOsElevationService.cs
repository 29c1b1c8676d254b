using System.Diagnostics;
using System.Globalization;
using TelvoMex.Platform.Abstractions;

namespace TelvoMex.Platform.MacOS;

/// <summary>
/// Process elevation on macOS and on every other non-Windows system (Linux included).
/// </summary>
/// <remarks>
/// <para>Elevated means what raw probing needs: running as root, or — on Linux — holding
/// <c>CAP_NET_RAW</c> in the effective capability set (a binary given <c>setcap cap_net_raw+ep</c>).</para>
/// <para>A new elevated instance is asked for through the OS's own password prompt: <c>osascript</c>'s
/// "with administrator privileges" on macOS, <c>pkexec</c> (polkit) on Linux when it is installed.</para>
/// </remarks>
public sealed class MacOsElevationService : IPlatformElevation
{
    internal const string ProcSelfStatus = "/proc/self/status";

    /// <summary>Bit number of CAP_NET_RAW in a capability mask.</summary>
    internal const int CapNetRaw = 13;

    private static readonly string[] PathDirectories =
        (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);

    /// <inheritdoc />
    public bool IsElevated => Environment.IsPrivilegedProcess || (OperatingSystem.IsLinux() && HasEffectiveCapability(CapNetRaw));

    /// <inheritdoc />
    public bool CanSelfElevate => OperatingSystem.IsMacOS() || (OperatingSystem.IsLinux() && FindOnPath("pkexec") is not null);

    /// <inheritdoc />
    public string ElevationInstructions => OperatingSystem.IsMacOS()
        ? "Start TelvoMex from Terminal with sudo, or use Tools → Restart with Elevated Privileges and enter an administrator password."
        : "Start TelvoMex with sudo, or give the executable raw-socket rights once: sudo setcap cap_net_raw+ep <path to TelvoMex>.";

    /// <inheritdoc />
    public string ElevationIcon => "🔒";

    /// <inheritdoc />
    public async Task<NewInstanceResult> RequestElevationAsync(string reason, IReadOnlyList<string> arguments)
    {
        if (!SelfLaunch.TryResolveExecutable(out var exePath, out var failureReason))
        {
            return NewInstanceResult.Failed(failureReason!);
        }

        ProcessStartInfo psi;
        if (OperatingSystem.IsMacOS())
        {
            // "do shell script" runs through /bin/sh, so every word is single-quoted; the trailing & lets the
            // prompt's script return while the elevated copy keeps running.
            var command = string.Join(' ', new[] { exePath }.Concat(arguments).Select(ShellQuote)) + " > /dev/null 2>&1 &";
            psi = new ProcessStartInfo("osascript") { UseShellExecute = false };
            psi.ArgumentList.Add("-e");
            psi.ArgumentList.Add($"do shell script \"{command.Replace("\\", "\\\\").Replace("\"", "\\\"")}\" with administrator privileges");
        }
        else if (FindOnPath("pkexec") is { } pkexec)
        {
            // pkexec clears the environment; the display variables go back in through env so the window can open.
            psi = new ProcessStartInfo(pkexec) { UseShellExecute = false };
            psi.ArgumentList.Add("env");
            foreach (var name in new[] { "DISPLAY", "XAUTHORITY", "WAYLAND_DISPLAY", "XDG_RUNTIME_DIR" })
            {
                if (Environment.GetEnvironmentVariable(name) is { Length: > 0 } value)
                {
                    psi.ArgumentList.Add($"{name}={value}");
                }
            }

            psi.ArgumentList.Add(exePath);
            foreach (var argument in arguments)
            {
                psi.ArgumentList.Add(argument);
            }
        }
        else
        {
            return NewInstanceResult.Failed("this system has no pkexec to ask for elevation. " + ElevationInstructions);
        }

        try
        {
            using var child = Process.Start(psi);
            if (child is null)
            {
                return NewInstanceResult.Failed("the operating system did not start the elevation prompt.");
            }

            if (OperatingSystem.IsMacOS())
            {
                // osascript ends when the prompt is answered: exit 0 means the elevated copy was started.
                await child.WaitForExitAsync().ConfigureAwait(false);
                return child.ExitCode == 0
                    ? NewInstanceResult.Ok()
                    : NewInstanceResult.Failed("the administrator prompt was declined or failed.");
            }

            return await SelfLaunch.ConfirmStillRunningAsync(child).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            return NewInstanceResult.Failed($"{ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>Whether capability <paramref name="bit"/> is in this process's effective set (<c>CapEff</c>).</summary>
    internal static bool HasEffectiveCapability(int bit)
    {
        try
        {
            return File.Exists(ProcSelfStatus) && HasCapability(File.ReadAllText(ProcSelfStatus), bit);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Reads the hex <c>CapEff:</c> line of a /proc status text and tests <paramref name="bit"/>.</summary>
    internal static bool HasCapability(string statusText, int bit)
    {
        foreach (var line in statusText.Split('\n'))
        {
            if (line.StartsWith("CapEff:", StringComparison.Ordinal)
                && ulong.TryParse(line["CapEff:".Length..].Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var mask))
            {
                return (mask & (1UL << bit)) != 0;
            }
        }

        return false;
    }

    private static string ShellQuote(string word) => "'" + word.Replace("'", "'\\''") + "'";

    private static string? FindOnPath(string tool) =>
        PathDirectories.Select(dir => Path.Combine(dir, tool)).FirstOrDefault(File.Exists);
}
