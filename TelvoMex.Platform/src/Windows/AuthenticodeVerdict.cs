namespace TelvoMex.Platform.Windows;

/// <summary>
/// What the OS said about a file's embedded Authenticode signature.
/// </summary>
/// <param name="Signed">True only when the signature verified as trusted.</param>
/// <param name="SignerCommonName">The direct signer's common name, when it could be read.</param>
/// <param name="Detail">Why the signature did not verify; null when it did.</param>
public sealed record AuthenticodeVerdict(bool Signed, string? SignerCommonName, string? Detail);
