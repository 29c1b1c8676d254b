using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using TelvoMex.Core.Tools;

namespace TelvoMex.UI.ViewModels;

/// <summary>
/// The Subnet page (visualizer and calculator): <see cref="CidrInput"/> becomes a
/// <see cref="SubnetTree"/>, optionally split down to <see cref="SplitPrefixText"/> at once; its
/// leaves are listed in <see cref="Blocks"/> and can be split in halves or joined back one at a
/// time. <see cref="MainWindowViewModel.SubnetCalculatorWithCidrAsync"/> fills
/// <see cref="CidrInput"/> and runs <see cref="CalculateCommand"/>.
/// </summary>
public sealed partial class SubnetVisualizerViewModel : ObservableObject
{
    /// <summary>Most leaves a calculation may produce; more would not be readable as blocks.</summary>
    public const int MaxBlocks = 4096;

    private readonly ILogger<SubnetVisualizerViewModel> _logger;

    public SubnetVisualizerViewModel(ILogger<SubnetVisualizerViewModel> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>The block to divide, e.g. 192.168.1.0/24 (host bits are masked off).</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CalculateCommand))]
    private string _cidrInput = string.Empty;

    /// <summary>Optional: a prefix length (e.g. 26 or /26) to split every block down to.</summary>
    [ObservableProperty] private string _splitPrefixText = string.Empty;

    [ObservableProperty] private SubnetTree? _tree;

    [ObservableProperty] private string _statusText = "Enter an IPv4 block such as 192.168.1.0/24.";

    /// <summary>The root block's figures, one line.</summary>
    [ObservableProperty] private string _summaryText = string.Empty;

    /// <summary>The leaves as <see cref="SubnetTree.RenderTable"/> prints them, for copying.</summary>
    [ObservableProperty] private string _tableText = string.Empty;

    /// <summary>The tree's leaf blocks in address order.</summary>
    public ObservableCollection<SubnetBlockRow> Blocks { get; } = [];

    private bool CanCalculate() => !string.IsNullOrWhiteSpace(CidrInput);

    [RelayCommand(CanExecute = nameof(CanCalculate))]
    private void Calculate()
    {
        SubnetTree tree;
        try
        {
            tree = new SubnetTree(CidrInput);
        }
        catch (FormatException ex)
        {
            Reset();
            StatusText = ex.Message + " — expected a.b.c.d/len with len 0–32.";
            return;
        }

        var root = tree.Root;
        if (!string.IsNullOrWhiteSpace(SplitPrefixText))
        {
            var text = SplitPrefixText.Trim().TrimStart('/');
            if (!int.TryParse(text, out var target) || target < root.PrefixLength || target > 32)
            {
                StatusText = $"Split length '{SplitPrefixText}' must be between /{root.PrefixLength} and /32.";
                return;
            }
            if (target - root.PrefixLength > 12)
            {
                StatusText = $"Splitting /{root.PrefixLength} into /{target} gives {1L << (target - root.PrefixLength):N0} blocks; at most {MaxBlocks:N0} are shown.";
                return;
            }
            SplitDown(tree, root, target);
        }

        Tree = tree;
        SummaryText = $"{root} — mask {root.Netmask}, {root.NetworkAddress} – {root.BroadcastAddress}, " +
                      $"{root.TotalAddresses:N0} addresses, {root.HostCount:N0} usable ({root.FirstUsable} – {root.LastUsable})";
        Refresh();
        _logger.LogDebug("Subnet calculated: {Cidr}, {Blocks} block(s)", root, Blocks.Count);
    }

    [RelayCommand]
    private void Reset()
    {
        Tree = null;
        Blocks.Clear();
        SummaryText = string.Empty;
        TableText = string.Empty;
        StatusText = "Enter an IPv4 block such as 192.168.1.0/24.";
    }

    /// <summary>Splits one leaf into its two halves.</summary>
    [RelayCommand]
    private void Split(SubnetBlockRow? block)
    {
        if (Tree is null || block is null) return;
        if (Blocks.Count >= MaxBlocks)
        {
            StatusText = $"At most {MaxBlocks:N0} blocks are shown.";
            return;
        }
        if (Tree.Split(block.Node)) Refresh();
        else StatusText = $"{block.Cidr} cannot be split further.";
    }

    /// <summary>Joins a block and its sibling back into their parent (both must be leaves).</summary>
    [RelayCommand]
    private void Join(SubnetBlockRow? block)
    {
        if (Tree is null || block?.Node.Parent is not { } parent) return;
        if (Tree.Join(parent)) Refresh();
        else StatusText = $"{parent} has split halves of its own; join those first.";
    }

    private static void SplitDown(SubnetTree tree, SubnetNode node, int target)
    {
        if (node.PrefixLength >= target || !tree.Split(node)) return;
        SplitDown(tree, node.Left!, target);
        SplitDown(tree, node.Right!, target);
    }

    private void Refresh()
    {
        Blocks.Clear();
        if (Tree is null) return;
        var leaves = Tree.GetLeaves();
        foreach (var leaf in leaves) Blocks.Add(new SubnetBlockRow(leaf));
        TableText = Tree.RenderTable();
        var sizes = leaves.GroupBy(l => l.PrefixLength).OrderBy(g => g.Key)
            .Select(g => $"{g.Count()} × /{g.Key} ({g.First().HostCount:N0} usable each)");
        StatusText = $"{leaves.Count} block(s): {string.Join(", ", sizes)}; " +
                     $"{leaves.Sum(l => l.HostCount):N0} usable addresses in all.";
    }
}
