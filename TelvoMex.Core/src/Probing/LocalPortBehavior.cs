namespace TelvoMex.Core.Probing;

/// <summary>
/// How a probe's local (source) port is chosen.
/// </summary>
public enum LocalPortBehavior
{
    /// <summary>The operating system picks an ephemeral port when the socket is bound to port 0.</summary>
    Ephemeral = 0,

    /// <summary>A fresh random port per cycle, so each cycle hashes onto its own ECMP branch.</summary>
    Random = 1
}
