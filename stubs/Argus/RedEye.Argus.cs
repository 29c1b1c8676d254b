// Stand-in for RedEye.Argus, the older name of NordeRix.Argus (the maker's update-check client, not
// served by any registry). The types live once in NordeRix.Argus; these are the thin old names
// callers still use, each backed by the same registered instance.
namespace RedEye.Argus;

/// <summary>The old name of <see cref="NordeRix.Argus.UpdateCheckConfig"/>, copied from it.</summary>
public sealed record UpdateCheckConfig : NordeRix.Argus.UpdateCheckConfig
{
    public UpdateCheckConfig(NordeRix.Argus.UpdateCheckConfig config) : base(config) { }
}

/// <summary>The old name of <see cref="NordeRix.Argus.IUpdateCheckPolicy"/>.</summary>
public interface IUpdateCheckPolicy : NordeRix.Argus.IUpdateCheckPolicy
{
}

/// <summary>Answers with the registered <see cref="NordeRix.Argus.IUpdateCheckPolicy"/>.</summary>
internal sealed class UpdateCheckPolicyForwarder(NordeRix.Argus.IUpdateCheckPolicy inner) : IUpdateCheckPolicy
{
    public bool IsEnabled() => inner.IsEnabled();
}

/// <summary>
/// The old name of <see cref="NordeRix.Argus.UpdateCheckService"/>: a handle on the registered
/// service sharing its client, schedule, and check gate.
/// </summary>
public sealed class UpdateCheckService : NordeRix.Argus.UpdateCheckService
{
    public UpdateCheckService(NordeRix.Argus.UpdateCheckService shared) : base(shared) { }
}

/// <summary>The old name of <see cref="NordeRix.Argus.BeaconCheck"/>.</summary>
public static class BeaconCheck
{
    public static Task<string> RunSelfTestPhaseAsync(NordeRix.Argus.UpdateCheckConfig config, bool ci, string product)
        => NordeRix.Argus.BeaconCheck.RunSelfTestPhaseAsync(config, ci, product);
}
