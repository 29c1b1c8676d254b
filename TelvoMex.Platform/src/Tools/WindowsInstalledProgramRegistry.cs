using TelvoMex.Core.Tools;
using Microsoft.Win32;

namespace TelvoMex.Platform.Tools;

/// <summary>
/// The Windows uninstall registry as an <see cref="IInstalledProgramRegistry"/>.
/// </summary>
/// <remarks>
/// One <c>GetSubKeyNames</c> snapshot per uninstall key and one open per subkey per search. Nothing here
/// subscribes to registry-change events. This is the only place that knows the
/// uninstall-key path.
/// </remarks>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class WindowsInstalledProgramRegistry : IInstalledProgramRegistry
{
    private const string UninstallKeyPath =
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <inheritdoc />
    public bool IsSupported => true;

    /// <inheritdoc />
    public InstalledProgramSearchResult FindInstallLocations(string displayNameFragment)
    {
        var locations = new List<string>();

        try
        {
            // The 64-bit and 32-bit views are searched, under LocalMachine and CurrentUser.
            foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                using var uninstall = baseKey.OpenSubKey(UninstallKeyPath);
                if (uninstall is null)
                {
                    continue;
                }

                foreach (var subKeyName in uninstall.GetSubKeyNames())
                {
                    // A subkey that cannot be opened gives null and is skipped by the null-conditional
                    // chain below.
                    using var subKey = uninstall.OpenSubKey(subKeyName);

                    var displayName = subKey?.GetValue("DisplayName")?.ToString();
                    // The match is a case-insensitive substring test, so one fragment can match
                    // several entries, and each of their locations is added.
                    if (displayName?.Contains(displayNameFragment, StringComparison.OrdinalIgnoreCase) != true)
                    {
                        continue;
                    }

                    var installLocation = subKey?.GetValue("InstallLocation")?.ToString();
                    if (!string.IsNullOrEmpty(installLocation))
                    {
                        // Locations are added as they are found, with no check for duplicates.
                        locations.Add(installLocation);
                    }
                }
            }

            // The search ran; an empty result is "not here", not an error.
            return locations.Count == 0
                ? InstalledProgramSearchResult.None
                : InstalledProgramSearchResult.Found(locations);
        }
        catch (Exception ex)
        {
            // Some uninstall entries can deny enumeration; report it rather than faking "not here".
            return InstalledProgramSearchResult.Failed(ex.Message, locations);
        }
    }
}
