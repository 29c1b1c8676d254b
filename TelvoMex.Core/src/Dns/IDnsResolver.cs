using System.Net.Sockets;

namespace TelvoMex.Core.Dns;

/// <summary>
/// Forward and reverse name resolution behind the airgap gate. Failures come back as
/// verdicts (<see cref="DnsHostEntry"/>) or <see langword="null"/>, never as exceptions;
/// only cancellation throws.
/// </summary>
public interface IDnsResolver
{
    /// <summary>
    /// The A/AAAA set for a name (an address literal is its own answer), filtered to
    /// <paramref name="family"/> unless it is <see cref="AddressFamily.Unspecified"/>.
    /// </summary>
    Task<DnsHostEntry> ResolveAddressesAsync(string hostOrAddress, AddressFamily family, CancellationToken ct = default);

    /// <summary>The PTR name of an address, or <see langword="null"/> when there is none.</summary>
    Task<string?> ResolveReverseAsync(string ipAddress, CancellationToken ct = default);

    /// <summary>The structured host entry: verdict, canonical name, aliases and addresses.</summary>
    Task<DnsHostEntry> ResolveHostEntryAsync(string hostOrAddress, CancellationToken ct = default);

    /// <summary>Drops every cached reverse answer.</summary>
    void ClearCache();
}
