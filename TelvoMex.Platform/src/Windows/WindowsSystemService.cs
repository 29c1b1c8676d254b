using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using TelvoMex.Platform.Abstractions;

namespace TelvoMex.Platform.Windows;

/// <summary>
/// Host identity, directories and external launches on Windows: URLs and files go to the shell's
/// registered handler.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsSystemService : PlatformSystemBase
{
    private const string CurrentVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

    /// <summary>The first build of Windows 11, whose registry still says "Windows 10" in ProductName.</summary>
    private const int FirstWindows11Build = 22000;

    private readonly Lazy<string> _osDescription = new(ReadOsDescription);

    /// <inheritdoc />
    public override string GetHostName() => System.Net.Dns.GetHostName();

    /// <inheritdoc />
    public override string GetOsDescription() => _osDescription.Value;

    /// <inheritdoc />
    public override bool IsWindows => true;

    /// <inheritdoc />
    public override bool IsMacOS => false;

    /// <summary><c>%APPDATA%\TelvoMex</c> — the folder the settings store uses.</summary>
    public override string GetSettingsDirectoryPath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "TelvoMex");

    /// <inheritdoc />
    public override string GetAutoSaveDirectoryPath() => Path.Combine(GetSettingsDirectoryPath(), "AutoSave");

    /// <inheritdoc />
    public override string GetHostsFilePath() => Path.Combine(Environment.SystemDirectory, "drivers", "etc", "hosts");

    /// <inheritdoc />
    public override Task<NewInstanceResult> LaunchNewInstanceAsync(IReadOnlyList<string> arguments) =>
        SelfLaunch.StartNewInstanceAsync(arguments);

    /// <inheritdoc />
    protected override Task<bool> OpenAcceptedUrlAsync(Uri url) => Task.FromResult(ShellOpen(url.AbsoluteUri));

    /// <inheritdoc />
    protected override Task OpenExistingPathAsync(string path)
    {
        ShellOpen(path);
        return Task.CompletedTask;
    }

    /// <summary>Hands <paramref name="target"/> to the shell; true when the shell accepted it.</summary>
    private static bool ShellOpen(string target)
    {
        try
        {
            // The shell may hand the target to an already running handler and return no process.
            using var _ = Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>"Windows 11 Pro 24H2 (build 26100)" from the registry; the runtime's description if it cannot be read.</summary>
    private static string ReadOsDescription()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(CurrentVersionKey);
            var product = key?.GetValue("ProductName") as string;
            if (string.IsNullOrWhiteSpace(product))
            {
                return RuntimeInformation.OSDescription;
            }

            var build = Environment.OSVersion.Version.Build;
            if (build >= FirstWindows11Build)
            {
                product = product.Replace("Windows 10", "Windows 11", StringComparison.Ordinal);
            }

            var display = key?.GetValue("DisplayVersion") as string;
            return string.IsNullOrWhiteSpace(display) ? $"{product} (build {build})" : $"{product} {display} (build {build})";
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or IOException or UnauthorizedAccessException)
        {
            return RuntimeInformation.OSDescription;
        }
    }
}
