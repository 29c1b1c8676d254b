/*
 * Desktop operating systems the tool search environment reports as its Platform.
 */
namespace TelvoMex.Core.Tools
{
    public enum ToolPlatform
    {
        Windows = 0,
        MacOs,
        Linux
    }
}
