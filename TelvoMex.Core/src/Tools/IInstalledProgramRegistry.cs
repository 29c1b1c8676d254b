/*
 * Looks up install locations by display-name fragment where the platform registry is supported.
 */
namespace TelvoMex.Core.Tools
{
    public interface IInstalledProgramRegistry
    {
        bool IsSupported { get; }

        InstalledProgramSearchResult FindInstallLocations(string displayNameFragment);
    }
}
