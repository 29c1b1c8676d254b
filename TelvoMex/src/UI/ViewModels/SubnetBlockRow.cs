using TelvoMex.Core.Tools;

namespace TelvoMex.UI.ViewModels;

/// <summary>One leaf block of the Subnet page's tree, as a row: the node and its figures in text.</summary>
public sealed class SubnetBlockRow(SubnetNode node)
{
    public SubnetNode Node { get; } = node ?? throw new ArgumentNullException(nameof(node));

    public string Cidr => Node.ToString();

    public string Netmask => Node.Netmask;

    public string Range => $"{Node.NetworkAddress} – {Node.BroadcastAddress}";

    public string Usable => $"{Node.FirstUsable} – {Node.LastUsable}";

    public long HostCount => Node.HostCount;

    public long TotalAddresses => Node.TotalAddresses;

    /// <summary>Indentation by depth, for the tree-like list.</summary>
    public string Indent => new(' ', Node.Depth * 2);

    public bool CanSplit => Node.IsLeaf && Node.PrefixLength < 32;

    /// <summary>Only the root has no parent to join back into.</summary>
    public bool CanJoin => Node.Parent is not null;
}
