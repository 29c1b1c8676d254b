namespace TelvoMex.Core.Asn;

/// <summary>
/// Resolves an IP address to its origin AS (and, where known, the holder's name).
/// </summary>
public interface IAsnResolver
{
    /// <summary>Whether the embedded prefix table loaded; the name table is judged separately.</summary>
    bool IsDatabaseLoaded { get; }

    /// <summary>How many ASNs the loaded name table names; 0 when it did not load.</summary>
    int AsNameCount { get; }

    /// <summary>
    /// The origin AS for <paramref name="ipAddress"/>, or <see langword="null"/> for an
    /// unparseable, private or unresolvable address.
    /// </summary>
    Task<AsnResult?> ResolveAsync(string ipAddress, CancellationToken ct = default);
}
