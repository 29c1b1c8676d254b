using System.Security.Cryptography;

namespace TelvoMex.Core.Updates;

/// <summary>
/// The outcome of downloading one update asset.  On success it holds
/// the saved file and its SHA-256.  On failure it holds the reason and
/// an optional detail.
/// </summary>
public sealed record UpdateDownloadResult(
    bool Success,
    string? FilePath,
    UpdateDownloadFailure Failure,
    string? Detail,
    Sha256Digest? Sha256)
{
    /// <summary>
    /// A success always carries a digest. A null digest throws here rather than producing a success
    /// that cannot be checked.
    /// </summary>
    public static UpdateDownloadResult Ok(string filePath, Sha256Digest sha256) =>
        new(true, filePath, UpdateDownloadFailure.None, null, sha256 ?? throw new ArgumentNullException(nameof(sha256)));

    /// <summary>
    /// A failure never carries a file path or a digest, so a caller has nothing to mistake for a
    /// usable file.
    /// </summary>
    public static UpdateDownloadResult Failed(
        UpdateDownloadFailure failure, string? detail = null) =>
        new(false, null, failure, detail, null);
}

/// <summary>
/// A SHA-256 digest, for checking a downloaded installer against the
/// one its release published before it is ever run.  Digests are
/// compared in constant time.  A digest comes only from
/// <see cref="FromHash"/> or <see cref="Of"/>.
/// </summary>
public sealed class Sha256Digest : IEquatable<Sha256Digest>
{
    /// <summary>
    /// This always holds exactly 32 bytes, because both factories enforce it. Matches and
    /// GetHashCode rely on that length.
    /// </summary>
    private readonly byte[] _bytes;

    private Sha256Digest(byte[] bytes) => _bytes = bytes;

    /// <summary>A digest from raw hash bytes.  Anything other than the
    /// 32 bytes of a SHA-256 throws.  Use this when the hash has already
    /// been computed.</summary>
    public static Sha256Digest FromHash(ReadOnlySpan<byte> hash)
    {
        if (hash.Length != SHA256.HashSizeInBytes)
        {
            throw new ArgumentException(
                $"a SHA-256 hash is {SHA256.HashSizeInBytes} bytes, not {hash.Length}",
                nameof(hash));
        }

        // The span is copied, so later writes to the caller's buffer cannot change this digest.
        return new Sha256Digest(hash.ToArray());
    }

    /// <summary>
    /// The digest of <paramref name="stream"/> from its first byte,
    /// without reading it all into memory.  The stream must be
    /// seekable.  The caller owns its dispose.
    /// </summary>
    public static Sha256Digest Of(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        if (!stream.CanSeek)
        {
            throw new ArgumentException(
                "the digest is taken from the stream's first byte, so it must seek",
                nameof(stream));
        }

        // Rewinding means a stream that was just written, with its position at the end, is still
        // hashed from its first byte. The position is left at the end afterwards.
        stream.Seek(0, SeekOrigin.Begin);
        return new Sha256Digest(SHA256.HashData(stream));
    }

    /// <summary>Constant-time equality.</summary>
    public bool Matches(Sha256Digest other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // FixedTimeEquals does not stop at the first differing byte, so the time taken does not
        // reveal how long a prefix matched.
        return CryptographicOperations.FixedTimeEquals(_bytes, other._bytes);
    }

    /// <summary>Lowercase hex.</summary>
    public override string ToString() =>
        Convert.ToHexString(_bytes).ToLowerInvariant();

    /// <summary>
    /// Equality goes through the same constant-time comparison as Matches.
    /// </summary>
    public bool Equals(Sha256Digest? other) => other is not null && Matches(other);

    public override bool Equals(object? obj) => obj is Sha256Digest other && Equals(other);

    /// <summary>
    /// BitConverter reads the first four bytes in the machine's byte order. Equal digests always
    /// give equal hash codes, which is all hashing needs.
    /// </summary>
    public override int GetHashCode()
    {
        // A digest's bytes are its whole identity, but GetHashCode need
        // not cover them all: the first four bytes suffice.
        return BitConverter.ToInt32(_bytes, 0);
    }
}
