using System.Collections.ObjectModel;

namespace TelvoMex.Core.Collections;

/// <summary>
/// A bounded list with a filtered, presentation-capped view over it.
/// <para/>
/// Every item is admitted to <see cref="Retained"/> until the retention bound; once full it pushes
/// out the oldest item and hands it to the eviction action, so the caller can release whatever
/// resources only that item held. A newly admitted item enters <see cref="Visible"/> immediately
/// when it satisfies the filter, displacing the oldest visible item at the presentation cap.
/// Changing the filter rebuilds <see cref="Visible"/> synchronously from <see cref="Retained"/> at
/// the moment of assignment; the rebuild is bounded to <see cref="VisibleBound"/> items scanning
/// from the newest.
/// <para/>
/// Instances are thread-confined. The caller must serialise admission, filter change and
/// clearing on the thread that owns the instance. The collections are not safe for concurrent
/// mutation or for iteration that overlaps mutation.
/// </summary>
public sealed class FilteredProjection<T, TFilter> where T : class
{
    private readonly Func<TFilter, T, bool> _matches;
    private readonly Action<T> _onEvicted;
    private readonly TFilter _none;
    private readonly List<T> _retained = [];
    private readonly ObservableCollection<T> _visible = [];
    private TFilter _filter;

    public FilteredProjection(
        int retentionBound,
        Func<TFilter, T, bool> matches,
        TFilter none,
        Action<T> onEvicted,
        int? visibleBound = null)
    {
        // A zero bound could never hold the item Admit is about to add.
        if (retentionBound <= 0)
            throw new ArgumentOutOfRangeException(nameof(retentionBound));

        _matches = matches ?? throw new ArgumentNullException(nameof(matches));
        _onEvicted = onEvicted ?? throw new ArgumentNullException(nameof(onEvicted));
        _none = none;
        _filter = none;
        RetentionBound = retentionBound;

        // Default: Visible may reach the whole retained set when every item matches.
        VisibleBound = visibleBound ?? retentionBound;
        // Visible is drawn from Retained, so a cap above the retention bound could never be
        // reached.
        if (VisibleBound <= 0 || VisibleBound > retentionBound)
            throw new ArgumentOutOfRangeException(nameof(visibleBound));

        // Callers observe the live _visible through this wrapper but cannot change it.
        Visible = new ReadOnlyObservableCollection<T>(_visible);
    }

    /// <summary>
    /// The filtered, bounded view. Observable so a GUI can bind to it.
    /// </summary>
    public ReadOnlyObservableCollection<T> Visible { get; }

    /// <summary>
    /// The full retained set, filter-agnostic, in admission order.
    /// </summary>
    public IReadOnlyList<T> Retained => _retained;

    /// <summary>The hard retention bound.</summary>
    public int RetentionBound { get; }

    /// <summary>The presentation cap on <see cref="Visible"/>.</summary>
    public int VisibleBound { get; }

    public int RetainedCount => _retained.Count;

    public int VisibleCount => _visible.Count;

    public int EvictedCount { get; private set; }

    /// <summary>
    /// The current filter.
    /// Assigning a new value rebuilds <see cref="Visible"/> synchronously.
    /// </summary>
    public TFilter Filter
    {
        get => _filter;
        set
        {
            // There is no equality test, so assigning the current filter still clears and rebuilds
            // Visible.
            _filter = value;
            Rebuild();
        }
    }

    /// <summary>
    /// Admits an item at the tail of <see cref="Retained"/>, evicting the oldest
    /// item first when the retention bound is reached.
    /// The item enters <see cref="Visible"/> immediately when it satisfies the current
    /// filter, trimming the oldest visible item at the presentation cap.
    /// </summary>
    /// <param name="item">The not-null item to admit.</param>
    public void Admit(T item)
    {
        ArgumentNullException.ThrowIfNull(item, nameof(item));

        // Evicting before adding keeps RetainedCount at or below RetentionBound at every point the
        // eviction action can observe.
        if (_retained.Count >= RetentionBound)
        {
            var oldest = _retained[0];
            _retained.RemoveAt(0);
            // The evicted item leaves Visible before the eviction action runs, so nothing still
            // shown refers to resources the action releases.
            var visibleIndex = IndexOfReference(_visible, oldest);
            if (visibleIndex >= 0)
                _visible.RemoveAt(visibleIndex);
            EvictedCount++;
            // If the action throws, the oldest item is already gone and counted, and the new item
            // is not added.
            _onEvicted(oldest);
        }

        _retained.Add(item);
        if (_matches(_filter, item))
        {
            _visible.Add(item);
            // Trimming drops an item from Visible only. It stays in Retained, and a rebuild brings
            // it back only if it is among the newest VisibleBound matches.
            while (_visible.Count > VisibleBound)
                _visible.RemoveAt(0);
        }
    }

    /// <summary>
    /// Empties <see cref="Retained"/> and <see cref="Visible"/>, zeroes the
    /// eviction count, and restores the filter to its none value. The eviction action
    /// is not called for the cleared items.
    /// </summary>
    public void Clear()
    {
        _retained.Clear();
        _visible.Clear();
        EvictedCount = 0;
        // No rebuild is needed: Visible is already empty and Retained holds nothing to match.
        _filter = _none;
    }

    /// <summary>
    /// Builds a line describing how many items are shown, retained and evicted.
    /// </summary>
    public string DescribeCounts(string noun)
    {
        // The naive pluralisation: correct for the nouns this is called with,
        // which are never irregular.
        var unit = _retained.Count == 1 ? noun : noun + "s";
        // For example "2 shown of 5 packets retained, 1 evicted". The evicted part appears only
        // once something has been evicted.
        var counts = $"{_visible.Count} shown of {_retained.Count} {unit} retained";
        return EvictedCount > 0 ? $"{counts}, {EvictedCount} evicted" : counts;
    }

    private void Rebuild()
    {
        _visible.Clear();

        // Find where the newest VisibleBound matches begin: older matches would be trimmed
        // anyway, so adding them only to discard them is wasted.
        int start = 0;
        // With VisibleBound 3 and matches at indices 1, 4, 6 and 9 of ten retained items, the scan
        // stops at 4 and Visible becomes 4, 6, 9. Fewer matches than the cap leave start at 0.
        if (VisibleBound < _retained.Count)
        {
            var found = 0;
            for (var i = _retained.Count - 1; i >= 0; i--)
            {
                // found grows only on a match. The filter runs twice for items from start on, so
                // it must give the same answer both times.
                if (_matches(_filter, _retained[i]) && ++found >= VisibleBound)
                {
                    start = i;
                    break;
                }
            }
        }

        // Adding oldest first keeps Visible in admission order, the same order Admit produces.
        for (var i = start; i < _retained.Count; i++)
        {
            if (_matches(_filter, _retained[i]))
                _visible.Add(_retained[i]);
        }
    }

    // Matches by reference, not Equals: two distinct items could compare equal, and removing
    // the oldest must take exactly that instance.
    private static int IndexOfReference(IList<T> list, T item)
    {
        for (var i = 0; i < list.Count; i++)
        {
            if (ReferenceEquals(list[i], item))
                return i;
        }
        return -1;
    }
}
