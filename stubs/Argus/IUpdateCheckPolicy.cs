// Stand-in for NordeRix.Argus (the maker's update-check client, not served by any registry):
// the host's say over whether a check may be made at all.
namespace NordeRix.Argus;

/// <summary>
/// Asked before every check; while it answers false no request is sent.
/// </summary>
public interface IUpdateCheckPolicy
{
    bool IsEnabled();
}
