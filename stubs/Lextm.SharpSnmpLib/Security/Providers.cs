// Stand-in for Lextm.SharpSnmpLib (not served by any registry here): SNMPv3 USM security —
// password-to-key and key localisation (RFC 3414 A.2, RFC 7860 for SHA-2), HMAC authentication
// (RFC 3414 / RFC 7860 truncations), DES-CBC privacy (RFC 3414 8) and AES-CFB128 privacy (RFC 3826;
// 192/256-bit keys extended as in draft-blumenthal-aes-usm-04).
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace Lextm.SharpSnmpLib.Security;

/// <summary>USM authentication: a keyed digest over the whole message.</summary>
public interface IAuthenticationProvider
{
    /// <summary>Bytes of msgAuthenticationParameters (0 for none).</summary>
    int DigestLength { get; }

    /// <summary>Localised key Kul = H(Ku || engineID || Ku), Ku from the password (RFC 3414 A.2).</summary>
    byte[] PasswordToKey(byte[] password, byte[] engineId);

    /// <summary>The truncated HMAC of <paramref name="message"/> under this user's key for that engine.</summary>
    byte[] ComputeHash(byte[] message, byte[] engineId);
}

/// <summary>USM privacy: encrypts the scoped PDU.</summary>
public interface IPrivacyProvider
{
    IAuthenticationProvider AuthenticationProvider { get; }

    byte[] Encrypt(byte[] plain, byte[] engineId, int engineBoots, int engineTime, out byte[] privacyParameters);

    byte[] Decrypt(byte[] encrypted, byte[] engineId, int engineBoots, int engineTime, byte[] privacyParameters);
}

/// <summary>noAuth: no digest.</summary>
public sealed class DefaultAuthenticationProvider : IAuthenticationProvider
{
    public static DefaultAuthenticationProvider Instance { get; } = new();
    private DefaultAuthenticationProvider() { }
    public int DigestLength => 0;
    public byte[] PasswordToKey(byte[] password, byte[] engineId) => [];
    public byte[] ComputeHash(byte[] message, byte[] engineId) => [];
}

/// <summary>noPriv: the scoped PDU travels in clear.</summary>
public sealed class DefaultPrivacyProvider(IAuthenticationProvider auth) : IPrivacyProvider
{
    public IAuthenticationProvider AuthenticationProvider { get; } = auth ?? throw new ArgumentNullException(nameof(auth));
    public byte[] Encrypt(byte[] plain, byte[] engineId, int engineBoots, int engineTime, out byte[] privacyParameters)
    {
        privacyParameters = [];
        return plain;
    }
    public byte[] Decrypt(byte[] encrypted, byte[] engineId, int engineBoots, int engineTime, byte[] privacyParameters) => encrypted;
}

/// <summary>HMAC-based USM authentication for one hash; keys are localised once per engine.</summary>
public abstract class HmacAuthenticationProvider : IAuthenticationProvider
{
    private readonly byte[] _password;
    private readonly ConcurrentDictionary<string, byte[]> _keys = new();

    protected HmacAuthenticationProvider(OctetString password, HashAlgorithmName hash, int digestLength)
    {
        _password = (password ?? throw new ArgumentNullException(nameof(password))).GetRaw();
        if (_password.Length == 0) throw new ArgumentException("The authentication password is empty.", nameof(password));
        Hash = hash;
        DigestLength = digestLength;
    }

    internal HashAlgorithmName Hash { get; }
    public int DigestLength { get; }

    public byte[] PasswordToKey(byte[] password, byte[] engineId)
    {
        // Ku: the digest of 1,048,576 octets made by repeating the password.
        using var h = IncrementalHash.CreateHash(Hash);
        var block = new byte[64];
        for (int done = 0, index = 0; done < 1_048_576; done += block.Length)
        {
            for (var i = 0; i < block.Length; i++) block[i] = password[index++ % password.Length];
            h.AppendData(block);
        }
        var ku = h.GetHashAndReset();
        h.AppendData(ku);
        h.AppendData(engineId);
        h.AppendData(ku);
        return h.GetHashAndReset();
    }

    public byte[] ComputeHash(byte[] message, byte[] engineId)
    {
        var key = _keys.GetOrAdd(Convert.ToHexString(engineId), _ => PasswordToKey(_password, engineId));
        using var hmac = IncrementalHash.CreateHMAC(Hash, key);
        hmac.AppendData(message);
        return hmac.GetHashAndReset()[..DigestLength];
    }
}

/// <summary>usmHMACMD5AuthProtocol (HMAC-MD5-96).</summary>
public sealed class MD5AuthenticationProvider(OctetString password) : HmacAuthenticationProvider(password, HashAlgorithmName.MD5, 12);
/// <summary>usmHMACSHAAuthProtocol (HMAC-SHA-96).</summary>
public sealed class SHA1AuthenticationProvider(OctetString password) : HmacAuthenticationProvider(password, HashAlgorithmName.SHA1, 12);
/// <summary>usmHMAC192SHA256AuthProtocol (RFC 7860).</summary>
public sealed class SHA256AuthenticationProvider(OctetString password) : HmacAuthenticationProvider(password, HashAlgorithmName.SHA256, 24);
/// <summary>usmHMAC256SHA384AuthProtocol (RFC 7860).</summary>
public sealed class SHA384AuthenticationProvider(OctetString password) : HmacAuthenticationProvider(password, HashAlgorithmName.SHA384, 32);
/// <summary>usmHMAC384SHA512AuthProtocol (RFC 7860).</summary>
public sealed class SHA512AuthenticationProvider(OctetString password) : HmacAuthenticationProvider(password, HashAlgorithmName.SHA512, 48);

/// <summary>Key handling shared by the ciphers: the privacy key is the privacy password localised with the auth hash.</summary>
public abstract class PrivacyProviderBase : IPrivacyProvider
{
    private readonly byte[] _password;
    private readonly ConcurrentDictionary<string, byte[]> _keys = new();
    private long _salt = RandomNumberGenerator.GetInt32(int.MaxValue);

    protected PrivacyProviderBase(OctetString password, IAuthenticationProvider auth)
    {
        _password = (password ?? throw new ArgumentNullException(nameof(password))).GetRaw();
        if (_password.Length == 0) throw new ArgumentException("The privacy password is empty.", nameof(password));
        AuthenticationProvider = auth is HmacAuthenticationProvider ? auth
            : throw new ArgumentException("Privacy needs an authentication provider to derive its key.", nameof(auth));
    }

    public IAuthenticationProvider AuthenticationProvider { get; }

    /// <summary>Localised privacy key, extended to <paramref name="length"/> bytes by Kul || H(Kul) ... when the hash is shorter.</summary>
    protected byte[] Key(byte[] engineId, int length) => _keys.GetOrAdd(Convert.ToHexString(engineId), _ =>
    {
        var key = AuthenticationProvider.PasswordToKey(_password, engineId);
        var hash = ((HmacAuthenticationProvider)AuthenticationProvider).Hash;
        while (key.Length < length)
        {
            using var h = IncrementalHash.CreateHash(hash);
            h.AppendData(key);
            key = [.. key, .. h.GetHashAndReset()];
        }
        return key;
    });

    protected long NextSalt() => Interlocked.Increment(ref _salt);

    public abstract byte[] Encrypt(byte[] plain, byte[] engineId, int engineBoots, int engineTime, out byte[] privacyParameters);
    public abstract byte[] Decrypt(byte[] encrypted, byte[] engineId, int engineBoots, int engineTime, byte[] privacyParameters);
}

/// <summary>usmDESPrivProtocol: DES-CBC, IV = pre-IV XOR salt (boots || counter).</summary>
public sealed class DESPrivacyProvider(OctetString password, IAuthenticationProvider auth) : PrivacyProviderBase(password, auth)
{
    public override byte[] Encrypt(byte[] plain, byte[] engineId, int engineBoots, int engineTime, out byte[] privacyParameters)
    {
        var salt = new byte[8];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(salt, engineBoots);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(salt.AsSpan(4), (int)NextSalt());
        privacyParameters = salt;
        var padded = new byte[(plain.Length + 7) / 8 * 8];
        plain.CopyTo(padded, 0);
        using var des = Cipher(engineId, salt, out var iv);
        return des.EncryptCbc(padded, iv, PaddingMode.None);
    }

    public override byte[] Decrypt(byte[] encrypted, byte[] engineId, int engineBoots, int engineTime, byte[] privacyParameters)
    {
        if (privacyParameters.Length != 8 || encrypted.Length % 8 != 0) throw new CryptographicException("decryptionError: malformed DES data.");
        using var des = Cipher(engineId, privacyParameters, out var iv);
        return des.DecryptCbc(encrypted, iv, PaddingMode.None);
    }

    private DES Cipher(byte[] engineId, byte[] salt, out byte[] iv)
    {
        var key = Key(engineId, 16);
        iv = new byte[8];
        for (var i = 0; i < 8; i++) iv[i] = (byte)(key[8 + i] ^ salt[i]);
        var des = DES.Create();
        des.Key = key[..8];
        return des;
    }
}

/// <summary>AES in CFB-128 with IV = boots || time || salt (RFC 3826).</summary>
public abstract class AesCfbPrivacyProvider(OctetString password, IAuthenticationProvider auth, int keyBytes) : PrivacyProviderBase(password, auth)
{
    public override byte[] Encrypt(byte[] plain, byte[] engineId, int engineBoots, int engineTime, out byte[] privacyParameters)
    {
        privacyParameters = new byte[8];
        System.Buffers.Binary.BinaryPrimitives.WriteInt64BigEndian(privacyParameters, NextSalt());
        return Cfb(plain, engineId, engineBoots, engineTime, privacyParameters, encrypt: true);
    }

    public override byte[] Decrypt(byte[] encrypted, byte[] engineId, int engineBoots, int engineTime, byte[] privacyParameters) =>
        privacyParameters.Length == 8
            ? Cfb(encrypted, engineId, engineBoots, engineTime, privacyParameters, encrypt: false)
            : throw new CryptographicException("decryptionError: privacy parameters must be 8 octets.");

    private byte[] Cfb(byte[] input, byte[] engineId, int boots, int time, byte[] salt, bool encrypt)
    {
        using var aes = Aes.Create();
        aes.Key = Key(engineId, keyBytes)[..keyBytes];
        var register = new byte[16];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(register, boots);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(register.AsSpan(4), time);
        salt.CopyTo(register, 8);
        var output = new byte[input.Length];
        for (var offset = 0; offset < input.Length; offset += 16)
        {
            var stream = aes.EncryptEcb(register, PaddingMode.None);
            var n = Math.Min(16, input.Length - offset);
            for (var i = 0; i < n; i++) output[offset + i] = (byte)(input[offset + i] ^ stream[i]);
            // The next register is the ciphertext block just produced (or read).
            (encrypt ? output : input).AsSpan(offset, n).CopyTo(register);
        }
        return output;
    }
}

/// <summary>usmAesCfb128Protocol.</summary>
public sealed class AESPrivacyProvider(OctetString password, IAuthenticationProvider auth) : AesCfbPrivacyProvider(password, auth, 16);
/// <summary>AES-192 in CFB-128.</summary>
public sealed class AES192PrivacyProvider(OctetString password, IAuthenticationProvider auth) : AesCfbPrivacyProvider(password, auth, 24);
/// <summary>AES-256 in CFB-128.</summary>
public sealed class AES256PrivacyProvider(OctetString password, IAuthenticationProvider auth) : AesCfbPrivacyProvider(password, auth, 32);
