/*
 * How this copy is installed: portable, per-user or per-machine Windows, or unknown.
 */
namespace TelvoMex.Core.Updates
{
    public enum InstallEdition
    {
        Portable = 0,
        WindowsUser = 1,
        WindowsMachine = 2,
        Unknown = 3
    }
}
