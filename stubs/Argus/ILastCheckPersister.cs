// Stand-in for NordeRix.Argus (the maker's update-check client, not served by any registry):
// where the host keeps the time of the last completed check.
namespace NordeRix.Argus;

/// <summary>
/// Keeps the time of the last check that reached the server, so the schedule survives restarts.
/// </summary>
public interface ILastCheckPersister
{
    /// <summary>The last completed check, or null when none was recorded.</summary>
    DateTimeOffset? LoadLastCheck();

    void SaveLastCheck(DateTimeOffset checkedAtUtc);
}
