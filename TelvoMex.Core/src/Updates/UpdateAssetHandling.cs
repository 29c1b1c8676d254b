/*
 * Whether a downloaded update is run as an installer or saved and handed off.
 */
namespace TelvoMex.Core.Updates
{
    public enum UpdateAssetHandling
    {
        RunInstaller = 0,
        SaveAndHandOff = 1
    }
}
