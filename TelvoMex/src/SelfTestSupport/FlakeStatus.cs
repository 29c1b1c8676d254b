namespace TelvoMex.App;

/// <summary>
/// Where a known self-test flake stands, which decides what a red on it buys
/// (see <see cref="FlakeRerunPolicy"/>).
/// </summary>
public enum FlakeStatus
{
    /// <summary>Mechanism not yet fixed: a match earns exactly one re-run.</summary>
    Open,

    /// <summary>A fix shipped: a match means the fix is incomplete; record the run before any re-run.</summary>
    FixDeployed,

    /// <summary>The mechanism is gone: a match is a real regression and earns no re-run.</summary>
    Retired,
}
