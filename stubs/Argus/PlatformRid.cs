// Stand-in for NordeRix.Argus (the maker's update-check client, not served by any registry):
// runtime identifier of the running process.
namespace NordeRix.Argus;

using System.Runtime.InteropServices;

/// <summary>
/// The runtime identifier releases are published for: <c>win</c>, <c>linux</c> or <c>osx</c>,
/// then the process architecture.
/// </summary>
public static class PlatformRid
{
    public static string Detect()
    {
        var os = OperatingSystem.IsWindows() ? "win"
            : OperatingSystem.IsMacOS() ? "osx"
            : OperatingSystem.IsLinux() ? "linux"
            : RuntimeInformation.OSDescription.Split(' ')[0].ToLowerInvariant();
        var arch = RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
        return os + "-" + arch;
    }
}
