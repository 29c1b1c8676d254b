using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace TelvoMex.Core.Routing;

/// <summary>
/// An IPv4 or IPv6 network as it is printed in a route table — <c>192.168.20.0/24</c>.
/// </summary>
/// <remarks>
/// Immutable; host bits are cleared on construction, and two prefixes are equal exactly when they
/// have the same family, network and length — <c>10.0.0.0/0</c> and <c>10.0.0.0/8</c> are not the
/// same route.
/// </remarks>
public readonly partial record struct Prefix
{
    /// <summary>
    /// default(Prefix) has this false with Network and Length zero, so it reads as the IPv4 /0
    /// route.
    /// </summary>
    private readonly bool _isV6;

    /// <summary>The network with its host bits cleared.</summary>
    public UInt128 Network { get; }

    /// <summary>The prefix length.</summary>
    public int Length { get; }

    /// <summary>IPv4 or IPv6.</summary>
    public AddressFamily Family => _isV6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork;

    /// <summary>The first address in this prefix.</summary>
    public IPAddress NetworkAddress => ToAddress(Network, Family);

    /// <summary>A prefix from an address and a length; host bits in the address are dropped.</summary>
    public Prefix(IPAddress address, int length)
        : this(ToBits(address), length, address.AddressFamily)
    {
    }

    /// <summary>A prefix from raw bits; host bits are dropped, not an error.</summary>
    public Prefix(UInt128 bits, int length, AddressFamily family)
    {
        _isV6 = family switch
        {
            AddressFamily.InterNetwork => false,
            AddressFamily.InterNetworkV6 => true,
            _ => throw new ArgumentException($"A prefix is IPv4 or IPv6; {family} is neither.", nameof(family)),
        };

        int maxLength = MaxLength(family);
        if (length < 0 || length > maxLength)
        {
            throw new ArgumentOutOfRangeException(nameof(length), length, $"An {family} prefix length is 0..{maxLength}.");
        }

        // Rejecting wide IPv4 bits keeps Network within the family's width, which ToAddress and
        // equality rely on.
        if (!_isV6 && bits > uint.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(bits), "IPv4 bits must fit in 32 bits.");
        }

        Length = length;
        Network = bits & Mask(length, family);
    }

    /// <summary>32 for IPv4, 128 for IPv6.</summary>
    public static int MaxLength(AddressFamily family) => family switch
    {
        AddressFamily.InterNetwork => 32,
        AddressFamily.InterNetworkV6 => 128,
        _ => throw new ArgumentException($"A prefix is IPv4 or IPv6; {family} is neither.", nameof(family)),
    };

    /// <summary>The network mask for a length, as bits of the family's width.</summary>
    public static UInt128 Mask(int length, AddressFamily family)
    {
        int maxLength = MaxLength(family);
        if (length < 0 || length > maxLength)
        {
            throw new ArgumentOutOfRangeException(nameof(length), length, $"An {family} prefix length is 0..{maxLength}.");
        }

        // Needed for IPv6. A shift of 128 on UInt128 is taken modulo 128, which would leave all
        // ones instead of zero.
        if (length == 0)
        {
            return UInt128.Zero;
        }

        UInt128 allBits = maxLength == 32 ? uint.MaxValue : UInt128.MaxValue;
        // For IPv4 /24: MaxValue << 8, cut to 32 bits, is 0xFFFFFF00, that is 255.255.255.0.
        return (UInt128.MaxValue << (maxLength - length)) & allBits;
    }

    /// <summary>An address as bits of its family's width, first byte most significant.</summary>
    public static UInt128 ToBits(IPAddress address)
    {
        ArgumentNullException.ThrowIfNull(address);
        UInt128 bits = UInt128.Zero;
        // Network byte order: the first byte ends up in the highest 8 bits.
        foreach (byte b in address.GetAddressBytes())
        {
            bits = (bits << 8) | b;
        }

        return bits;
    }

    /// <summary>Turns bits of the family's width back into an address.</summary>
    public static IPAddress ToAddress(UInt128 bits, AddressFamily family)
    {
        int byteCount = MaxLength(family) / 8;
        Span<byte> data = stackalloc byte[byteCount];
        // Network byte order: the lowest 8 bits become the last byte.
        for (int i = byteCount - 1; i >= 0; i--)
        {
            data[i] = (byte)(bits & byte.MaxValue);
            bits >>= 8;
        }

        return new IPAddress(data);
    }

    /// <summary>Whether <paramref name="address"/> lies inside this network — the whole of longest-prefix match.</summary>
    public bool Contains(IPAddress address)
    {
        ArgumentNullException.ThrowIfNull(address);

        // Families never mix, so an IPv4 /0 does not cover IPv6 addresses.
        if (address.AddressFamily != Family)
        {
            return false;
        }

        return (ToBits(address) & Mask(Length, Family)) == Network;
    }

    /// <summary>Whether <paramref name="other"/> is no less specific and lies inside this network.</summary>
    public bool Contains(Prefix other)
    {
        // A shorter prefix is wider than this one, so it can never lie inside it.
        if (other.Family != Family || other.Length < Length)
        {
            return false;
        }

        return (other.Network & Mask(Length, Family)) == Network;
    }

    /// <summary>Reads <c>address/length</c>; the address is everything before the last '/'.</summary>
    public static bool TryParse(string text, out Prefix prefix)
    {
        // On failure the caller gets default, which looks like the IPv4 /0, so the return value
        // must be checked.
        prefix = default;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        int slash = text.LastIndexOf('/');
        if (slash <= 0 || slash == text.Length - 1)
        {
            return false;
        }

        string addressText = text.Substring(0, slash).Trim();

        if (!int.TryParse(text.AsSpan(slash + 1).Trim(), out int length))
        {
            return false;
        }

        if (!TryParseAddress(addressText, out IPAddress address))
        {
            return false;
        }

        // The range is checked here so that a bad length returns false instead of the constructor
        // throwing.
        if (length < 0 || length > MaxLength(address.AddressFamily))
        {
            return false;
        }

        prefix = new Prefix(address, length);
        return true;
    }

    /// <summary>Like <see cref="TryParse(string, out Prefix)"/>, but throws when the text is not a prefix.</summary>
    public static Prefix Parse(string text)
    {
        if (!TryParse(text, out Prefix prefix))
        {
            throw new FormatException("'" + text + "' is not a prefix.");
        }

        return prefix;
    }

    /// <summary>
    /// An IPv6 address, or an IPv4 address written as exactly four decimal octets 0-255.
    /// </summary>
    public static bool TryParseAddress(string text, out IPAddress address)
    {
        address = IPAddress.None;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        string trimmed = text.Trim();

        // Any colon sends the text down the IPv6 path, and only an IPv6 result is accepted there.
        if (trimmed.Contains(':'))
        {
            if (!IPAddress.TryParse(trimmed, out IPAddress? address6) || address6.AddressFamily != AddressFamily.InterNetworkV6)
            {
                return false;
            }

            address = address6;
            return true;
        }

        // An IPv4 literal is exactly four decimal octets 0-255; the looser shapes IPAddress.TryParse
        // accepts are not router output.
        if (trimmed.Count(static c => c == '.') != 3)
        {
            return false;
        }

        foreach (string octet in trimmed.Split('.'))
        {
            // Empty octets such as those in "1..2.3" fail here, and so does any sign or non-ASCII
            // digit.
            if (octet.Length is < 1 or > 3 || !octet.All(char.IsAsciiDigit))
            {
                return false;
            }

            // At most three ASCII digits, so int.Parse cannot fail.
            if (int.Parse(octet) > 255)
            {
                return false;
            }
        }

        // The octets are handed over as plain decimals so that a leading zero is not read as octal.
        string decimalText = string.Join('.', trimmed.Split('.').Select(static o => int.Parse(o)));
        if (!IPAddress.TryParse(decimalText, out IPAddress? address4) || address4.AddressFamily != AddressFamily.InterNetwork)
        {
            return false;
        }

        address = address4;
        return true;
    }

    /// <summary>Dotted form with the length.</summary>
    public override string ToString() => $"{NetworkAddress}/{Length}";
}
