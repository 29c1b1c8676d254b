using System.Net;

namespace TelvoMex.Core.Tools;

/// <summary>
/// One IPv4 block in a <see cref="SubnetTree"/>: a leaf, or a block split into two halves.
/// </summary>
public sealed class SubnetNode
{
    /// <summary>
    /// A block from its network value and prefix length. Host bits are expected clear;
    /// <see cref="SubnetTree"/> masks them before building a node.
    /// </summary>
    public SubnetNode(uint networkUint, int prefixLength)
    {
        if (prefixLength is < 0 or > 32)
            throw new ArgumentOutOfRangeException(nameof(prefixLength), prefixLength, "An IPv4 prefix length is 0..32.");

        NetworkUint = networkUint;
        PrefixLength = prefixLength;
    }

    /// <summary>The network address as a 32-bit value, most significant octet first.</summary>
    public uint NetworkUint { get; }

    public int PrefixLength { get; }

    /// <summary>The block this node was split from; null for the root.</summary>
    public SubnetNode? Parent { get; init; }

    /// <summary>The lower half once split.</summary>
    public SubnetNode? Left { get; set; }

    /// <summary>The upper half once split.</summary>
    public SubnetNode? Right { get; set; }

    public bool IsLeaf => Left is null && Right is null;

    /// <summary>How many splits lie between this node and the root; 0 for the root.</summary>
    public int Depth => Parent is null ? 0 : Parent.Depth + 1;

    /// <summary>
    /// Every address in the block, network and broadcast included. A long, because a /0 holds 2^32.
    /// </summary>
    public long TotalAddresses => 1L << (32 - PrefixLength);

    /// <summary>
    /// Addresses a host may use: all but the network and broadcast addresses, except that a /31
    /// (RFC 3021 point-to-point) has two and a /32 one.
    /// </summary>
    public long HostCount => PrefixLength >= 31 ? TotalAddresses : TotalAddresses - 2;

    private uint MaskUint => PrefixLength == 0 ? 0 : uint.MaxValue << (32 - PrefixLength);

    private uint BroadcastUint => NetworkUint | ~MaskUint;

    public string NetworkAddress => Format(NetworkUint);

    public string BroadcastAddress => Format(BroadcastUint);

    /// <summary>The mask in dotted form, e.g. 255.255.255.0.</summary>
    public string Netmask => Format(MaskUint);

    public string FirstUsable => Format(PrefixLength >= 31 ? NetworkUint : NetworkUint + 1);

    public string LastUsable => Format(PrefixLength >= 31 ? BroadcastUint : BroadcastUint - 1);

    public override string ToString() => $"{NetworkAddress}/{PrefixLength}";

    private static string Format(uint value) =>
        new IPAddress(new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value }).ToString();
}
