/*
 * Detects external tools and describes the availability found for each one.
 */
namespace TelvoMex.Core.Tools
{
    public interface IExternalToolDetector
    {
        ToolAvailability Describe(ExternalTool tool);
        void Detect();
    }
}
