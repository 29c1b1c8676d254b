/*
 * Platform facts a tool search needs: the PATH value, whether a file exists, and a program's first
 * output line.
 */
namespace TelvoMex.Core.Tools
{
    public interface IToolSearchEnvironment
    {
        ToolPlatform Platform { get; }
        string PathVariable { get; }
        bool FileExists(string path);
        string? TryReadFirstOutputLine(string fileName, string arguments);
    }
}
