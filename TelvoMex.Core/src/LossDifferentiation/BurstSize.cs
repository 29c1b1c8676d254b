namespace TelvoMex.Core.LossDifferentiation;

/// <summary>
/// How long a burst run is. The numeric value of each member is the number of
/// rounds <see cref="BurstProbeRunner"/> sends, one probe per hop per round.
/// </summary>
public enum BurstSize
{
    /// <summary>A short look: 10 rounds.</summary>
    Quick = 10,

    /// <summary>The default: 50 rounds.</summary>
    Standard = 50,

    /// <summary>A long run for loss that only shows now and then: 200 rounds.</summary>
    Extended = 200,
}
