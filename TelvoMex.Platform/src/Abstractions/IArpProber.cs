namespace TelvoMex.Platform.Abstractions;

/// <summary>
/// Resolves the hardware address behind an IP address on this host's own link.
/// </summary>
public interface IArpProber
{
    /// <summary>
    /// Resolve the hardware address for <paramref name="ipAddress"/>.
    /// </summary>
    Task<ArpProbeResult> ResolveAsync(string ipAddress, CancellationToken ct = default);

    /// <summary>
    /// Look up <paramref name="ipAddress"/> in what this host has already cached.
    /// </summary>
    Task<ArpProbeResult> LookupCachedAsync(string ipAddress, CancellationToken ct = default);
}
