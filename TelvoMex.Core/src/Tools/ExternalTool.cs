/*
 * External programs the detector can describe; Nmap is the only member.
 */
namespace TelvoMex.Core.Tools
{
    public enum ExternalTool
    {
        Nmap = 0
    }
}
