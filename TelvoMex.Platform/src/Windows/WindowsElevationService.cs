using System.Diagnostics;
using System.ComponentModel;
using TelvoMex.Platform.Abstractions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace TelvoMex.Platform.Windows;

/// <summary>
/// Windows implementation of platform elevation using Administrator UAC.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public class WindowsElevationService : IPlatformElevation
{
    private readonly ILogger<WindowsElevationService> _logger;
    private const int ErrorCancelled = 1223;

    /// <summary>
    /// Initializes a new instance of the <see cref="WindowsElevationService"/> class.
    /// </summary>
    /// <param name="logger">Logger instance (optional, uses NullLogger if null).</param>
    public WindowsElevationService(ILogger<WindowsElevationService>? logger = null)
    {
        _logger = logger ?? NullLogger<WindowsElevationService>.Instance;
    }

    /// <inheritdoc />
    public bool IsElevated
    {
        get
        {
            using System.Security.Principal.WindowsIdentity identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            System.Security.Principal.WindowsPrincipal principal = new(identity);
            bool isAdmin = principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);

            _logger.LogDebug("Elevation check: IsElevated={IsElevated}, user={User}", isAdmin, identity.Name);
            return isAdmin;
        }
    }

    /// <inheritdoc />
    public bool CanSelfElevate
    {
        get
        {
            // Windows always supports UAC elevation.
            return true;
        }
    }

    /// <inheritdoc />
    public string ElevationInstructions => "Right-click TelvoMex.exe → Run as administrator, or use Tools → Restart with Elevated Privileges.";

    /// <inheritdoc />
    public string ElevationIcon => "🛡"; // Shield emoji for Windows UAC

    /// <inheritdoc />
    public async Task<NewInstanceResult> RequestElevationAsync(string reason, IReadOnlyList<string> arguments)
    {
        _logger.LogInformation("Elevation requested. Reason: {Reason}", reason ?? "(none)");

        // Failing to find our own executable ends the request before any prompt is shown.
        if (!SelfLaunch.TryResolveExecutable(out string exePath, out string? failureReason))
        {
            _logger.LogWarning("Cannot relaunch elevated: {Reason}", failureReason);
            // TryResolveExecutable returning false is taken to always supply a reason.
            return NewInstanceResult.Failed(failureReason!);
        }

        try
        {
            _logger.LogDebug("Relaunching with UAC elevation: {ExePath} {Args}",
                exePath, string.Join(' ', arguments));

            // UseShellExecute is required for the runas verb, which raises a
            // Win32Exception if the user declines UAC.
            ProcessStartInfo psi = new()
            {
                FileName = exePath,
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = Path.GetDirectoryName(exePath) ?? string.Empty
            };

            foreach (string arg in arguments)
            {
                // ArgumentList quotes each argument with the same rules the OS uses when it splits
                // them, so a path with spaces stays one argument.
                psi.ArgumentList.Add(arg);
            }

            using Process? child = Process.Start(psi);
            // Process.Start may return null under shell execute even when no error is raised.
            if (child is null)
            {
                return NewInstanceResult.Failed("the operating system did not start the elevated process.");
            }

            // ShellExecute returns once the request is handed over, not when the process is
            // healthy, so confirm that the child is still running.
            var result = await SelfLaunch.ConfirmStillRunningAsync(child).ConfigureAwait(false);

            // A child that exits straight away is reported as a failed launch, not as success.
            if (!result.Success)
            {
                _logger.LogWarning("Elevated relaunch died immediately: {Reason}", result.FailureReason);
                return result;
            }

            _logger.LogInformation("Elevated process launched successfully");
            return NewInstanceResult.Ok();
        }
        // ERROR_CANCELLED is the deliberate route for a declined prompt.
        catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
        {
            _logger.LogDebug(ex, "UAC elevation declined by the user");
            return NewInstanceResult.Failed("the Windows elevation prompt was declined.");
        }
        catch (Win32Exception ex)
        {
            _logger.LogDebug(ex, "UAC elevation failed");
            return NewInstanceResult.Failed(
                $"the operating system refused to start it elevated ({ex.Message}, native error {ex.NativeErrorCode}).");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Elevated relaunch failed");
            return NewInstanceResult.Failed($"{ex.GetType().Name}: {ex.Message}");
        }
    }
}
