using TelvoMex.Core.Tools;

namespace TelvoMex.Platform.Tools;

/// <summary>
/// Installed-program registry for the tools in <c>TelvoMex.Core.Tools</c>, chosen once here.
/// </summary>
/// <remarks>
/// This is the only place that knows which operating system a tool search runs on, so
/// the tool code stays platform-agnostic.
/// </remarks>
public static class PlatformInstalledProgramRegistry
{
    /// <summary>The registry for the operating system this build is running on.</summary>
    public static IInstalledProgramRegistry ForCurrentPlatform { get; } =
        OperatingSystem.IsWindows()
            ? new WindowsInstalledProgramRegistry()
            : UnsupportedInstalledProgramRegistry.Instance;
}
