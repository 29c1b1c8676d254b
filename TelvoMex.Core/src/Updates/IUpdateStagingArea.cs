/*
 * Creates a staging area for an update and reports the outcome.
 */
namespace TelvoMex.Core.Updates
{
    public interface IUpdateStagingArea
    {
        UpdateStagingOutcome Create();
    }
}
