using System.Net;
using System.Net.Sockets;
using System.Text;

namespace TelvoMex.Core.Tools;

/// <summary>
/// Binary tree for subnet division — split and join subnets visually.
/// </summary>
public class SubnetTree
{
    /// <summary>
    /// Root node representing the original CIDR block.
    /// </summary>
    public SubnetNode Root { get; }

    /// <summary>
    /// Create a subnet tree from a CIDR string (e.g. "192.168.1.0/24").
    /// </summary>
    public SubnetTree(string cidr)
    {
        if (string.IsNullOrWhiteSpace(cidr))
            throw new ArgumentException("CIDR must not be empty.", nameof(cidr));

        var parts = cidr.Trim().Split('/');
        if (parts.Length != 2 || !IPAddress.TryParse(parts[0], out var ip) ||
            ip.AddressFamily != AddressFamily.InterNetwork ||
            !int.TryParse(parts[1], out var prefix) || prefix < 0 || prefix > 32)
            throw new FormatException("Invalid IPv4 CIDR: " + cidr);

        // An IPv4 address gives four bytes in network order, which are packed most significant
        // first.
        var octets = ip.GetAddressBytes();
        uint ipUint = ((uint)octets[0] << 24) | ((uint)octets[1] << 16) | ((uint)octets[2] << 8) | octets[3];
        // Shifting a uint by 32 in C# uses only the low five bits of the count, so /0 would give
        // an all-ones mask instead of zero. For example, /24 gives 0xFFFFFF00.
        uint mask = prefix == 0 ? 0 : uint.MaxValue << (32 - prefix);
        uint networkUint = ipUint & mask;

        Root = new SubnetNode(networkUint, prefix);
    }

    /// <summary>
    /// Split a leaf node into two children.
    /// </summary>
    /// <returns>True if split succeeded.</returns>
    public bool Split(SubnetNode node)
    {
        ArgumentNullException.ThrowIfNull(node);

        if (!node.IsLeaf) return false;
        // A /32 has no host bit left, and 31 - 32 would be a negative shift count.
        if (node.PrefixLength >= 32) return false; // Can't split /32

        int newPrefix = node.PrefixLength + 1;
        uint left = node.NetworkUint;
        uint right = node.NetworkUint | (1u << (31 - node.PrefixLength));

        node.Left = new SubnetNode(left, newPrefix) { Parent = node };
        node.Right = new SubnetNode(right, newPrefix) { Parent = node };
        return true;
    }

    /// <summary>
    /// Join two leaf children back into their parent.
    /// </summary>
    /// <returns>True if join succeeded.</returns>
    public bool Join(SubnetNode node)
    {
        ArgumentNullException.ThrowIfNull(node);

        if (node.IsLeaf) return false;
        if (node.Left == null || node.Right == null) return false;
        // Joining only leaf pairs means no grandchildren are dropped when the children are
        // cleared.
        if (!node.Left.IsLeaf || !node.Right.IsLeaf) return false;

        node.Left = null;
        node.Right = null;
        return true;
    }

    /// <summary>
    /// Get all leaf nodes in ascending network order.
    /// </summary>
    public List<SubnetNode> GetLeaves()
    {
        var leaves = new List<SubnetNode>();
        CollectLeaves(Root, leaves);
        return leaves;
    }

    private static void CollectLeaves(SubnetNode? node, List<SubnetNode> leaves)
    {
        if (node == null) return;
        if (node.IsLeaf)
        {
            leaves.Add(node);
            return;
        }
        // The left child always has the lower address, so visiting it first keeps the leaves in
        // ascending order.
        CollectLeaves(node.Left, leaves);
        CollectLeaves(node.Right, leaves);
    }

    /// <summary>
    /// Find a node by network address and prefix length.
    /// </summary>
    public SubnetNode? FindLeaf(uint networkUint, int prefixLength) =>
        FindLeafRecursive(Root, networkUint, prefixLength);

    private static SubnetNode? FindLeafRecursive(SubnetNode? node, uint networkUint, int prefixLength)
    {
        if (node == null) return null;
        if (node.IsLeaf && node.NetworkUint == networkUint && node.PrefixLength == prefixLength)
            return node;

        // The whole tree is searched, left first, rather than following the address bits.
        var left = FindLeafRecursive(node.Left, networkUint, prefixLength);
        if (left != null) return left;
        return FindLeafRecursive(node.Right, networkUint, prefixLength);
    }

    /// <summary>
    /// Find any node (leaf or interior) by network address and prefix length.
    /// </summary>
    public SubnetNode? FindNode(uint networkUint, int prefixLength) =>
        FindNodeRecursive(Root, networkUint, prefixLength);

    private static SubnetNode? FindNodeRecursive(SubnetNode? node, uint networkUint, int prefixLength)
    {
        if (node == null) return null;
        // A left child has the same network address as its parent, so the prefix length is what
        // tells them apart.
        if (node.NetworkUint == networkUint && node.PrefixLength == prefixLength)
            return node;

        var left = FindNodeRecursive(node.Left, networkUint, prefixLength);
        if (left != null) return left;
        return FindNodeRecursive(node.Right, networkUint, prefixLength);
    }

    /// <summary>
    /// Render the tree as a formatted string table.
    /// </summary>
    public string RenderTable()
    {
        var leaves = GetLeaves();
        var sb = new StringBuilder();
        sb.AppendLine($"  {"Subnet",-20} {"Netmask",-17} {"IP Range",-37} {"Usable IPs",-37} {"Hosts",8}");
        sb.AppendLine("  " + new string('-', 130));

        foreach (var leaf in leaves)
        {
            // Two spaces per level show how deep each leaf sits under the root.
            var indent = new string(' ', leaf.Depth * 2);
            var cidrStr = $"{indent}{leaf.NetworkAddress}/{leaf.PrefixLength}";
            var netmask = leaf.Netmask;
            var ipRange = leaf.NetworkAddress + " - " + leaf.BroadcastAddress;
            var usable = leaf.FirstUsable + " - " + leaf.LastUsable;
            // The "N0" format adds group separators that follow the current culture.
            var hosts = leaf.HostCount.ToString("N0");
            sb.AppendLine($"  {cidrStr,-20} {netmask,-17} {ipRange,-37} {usable,-37} {hosts,8}");
        }

        return sb.ToString();
    }
}
