namespace TelvoMex.Core.Tools;

/// <summary>
/// A snapshot of the local ARP cache. `Rows` is what is shown; `UnavailableReason` says why
/// the cache could not be read rather than presenting an empty table as healthy.
/// </summary>
/// <remarks>
/// `Read` keeps the whole table and `InterfaceFilter` says how `Rows` narrows it.
/// </remarks>
public sealed class ArpTableReport
{
    /// <summary>
    /// The full table is kept even while narrowed, so Narrow can re-filter from it and TotalCount
    /// and InterfaceChoices always describe the whole table.
    /// </summary>
    private readonly IReadOnlyList<ArpTableReportRow> _table;

    private ArpTableReport(IReadOnlyList<ArpTableReportRow> table, string? unavailableReason,
        ArpInterfaceChoice interfaceFilter)
    {
        _table = table;
        UnavailableReason = unavailableReason;
        InterfaceFilter = interfaceFilter;
        // Choices come from the whole table, not from Rows, so narrowing never removes the way
        // back to another interface.
        InterfaceChoices = DeriveChoices(table);
        // Under All the table itself is shown without a copy; any other choice materialises its
        // matching rows once, here.
        Rows = interfaceFilter.Kind is ArpInterfaceChoice.ChoiceKind.All
            ? table
            : [.. table.Where(interfaceFilter.Matches)];
    }

    /// <summary>
    /// What you see — the whole table under `InterfaceFilter.All`, otherwise what that
    /// interface contributed.
    /// </summary>
    public IReadOnlyList<ArpTableReportRow> Rows { get; }

    /// <summary>`Some reason` = the cache could not be read; `Rows` is empty and means nothing.</summary>
    public string? UnavailableReason { get; }

    public bool WasRead => UnavailableReason is null;

    /// <summary>How `Rows` narrows the table.</summary>
    public ArpInterfaceChoice InterfaceFilter { get; }

    public bool IsNarrowed => InterfaceFilter.Kind is not ArpInterfaceChoice.ChoiceKind.All;

    /// <summary>The size of the whole table, regardless of the filter.</summary>
    public int TotalCount => _table.Count;

    /// <summary>What the toggle offers: <c>All</c>, then the table's own interfaces (sorted
    /// ordinally), then <c>Unknown</c> only if some row reports none.</summary>
    public IReadOnlyList<ArpInterfaceChoice> InterfaceChoices { get; }

    public static ArpTableReport Read(IReadOnlyList<ArpTableReportRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);

        return new ArpTableReport(rows, null, ArpInterfaceChoice.All);
    }

    public static ArpTableReport Unavailable(string reason)
    {
        if (string.IsNullOrWhiteSpace(reason))
        {
            throw new ArgumentException("An unreadable ARP table must say why.", nameof(reason));
        }

        // Whitespace-only reasons are rejected and the rest is trimmed, so the status line never
        // ends in an empty reason after the dash.
        return new ArpTableReport([], reason.Trim(), ArpInterfaceChoice.All);
    }

    /// <summary>
    /// Re-shows the same table under another interface choice. An unread report, or the
    /// same choice, returns the object unchanged.
    /// </summary>
    public ArpTableReport Narrow(ArpInterfaceChoice interfaceChoice)
    {
        ArgumentNullException.ThrowIfNull(interfaceChoice);

        // An unread report has no rows to narrow and keeps its All filter. An equal choice also
        // returns this, so nothing is rebuilt.
        return !WasRead || interfaceChoice.Equals(InterfaceFilter)
            ? this
            : new ArpTableReport(_table, null, interfaceChoice);
    }

    /// <summary>"64 ARP entries", and "29 of 64 ARP entries on wg0" while narrowed.</summary>
    public string StatusLine
    {
        get
        {
            if (!WasRead)
            {
                return $"ARP table unavailable — {UnavailableReason}";
            }

            if (!IsNarrowed)
            {
                return $"{Rows.Count} ARP entries";
            }

            // Unknown is described as rows with no interface rather than by a name.
            return InterfaceFilter.Kind is ArpInterfaceChoice.ChoiceKind.Unknown
                ? $"{Rows.Count} of {TotalCount} ARP entries with no interface reported"
                : $"{Rows.Count} of {TotalCount} ARP entries on {InterfaceFilter.InterfaceName}";
        }
    }

    /// <summary>The confirmation a copy shows.</summary>
    public string DescribeCopied() =>
        WasRead ? $"{StatusLine} — copied to clipboard" : $"{StatusLine} (copied to clipboard)";

    /// <summary>
    /// Table-shaped display text — the status line when unread or narrowed, then header and
    /// rows — built once so the detail and the copy cannot disagree.
    /// </summary>
    public string ToDisplayText()
    {
        System.Text.StringBuilder builder = new();

        if (!WasRead)
        {
            builder.AppendLine(StatusLine);
            return builder.ToString();
        }

        if (IsNarrowed)
        {
            builder.AppendLine(StatusLine);
        }

        builder.AppendLine($"{"IP Address",-18} {"MAC Address",-20} {"Vendor",-20} {"Type",-10} {"Interface"}");
        // The fixed columns take 18+20+20+10 characters plus four separating spaces (72), so 86
        // dashes leave 14 for the interface column.
        builder.AppendLine(new string('-', 86));

        foreach (ArpTableReportRow row in Rows)
        {
            builder.AppendLine($"{row.IpAddress,-18} {row.MacAddress,-20} {row.Vendor,-20} {row.Type,-10} {row.Interface}");
        }

        return builder.ToString();
    }

    /// <summary>
    /// Null, empty and whitespace-only interfaces all count as none, so they feed the Unknown
    /// choice rather than a named one.
    /// </summary>
    private static bool HasNoInterface(ArpTableReportRow row) => string.IsNullOrWhiteSpace(row.Interface);

    private static IReadOnlyList<ArpInterfaceChoice> DeriveChoices(
        IReadOnlyList<ArpTableReportRow> table)
    {
        List<ArpInterfaceChoice> choices = [ArpInterfaceChoice.All];
        // Distinct and the sort are ordinal, so "eth0" and "ETH0" become two choices and the order
        // never depends on culture.
        choices.AddRange(table
            .Where(r => !HasNoInterface(r))
            .Select(r => r.Interface).Distinct(StringComparer.Ordinal).OrderBy(name => name, StringComparer.Ordinal)
            .Select(ArpInterfaceChoice.Named));

        // Unknown is offered only when some row lacks an interface, and it always comes after the
        // named choices.
        if (table.Any(HasNoInterface))
        {
            choices.Add(ArpInterfaceChoice.Unknown);
        }

        return choices;
    }
}
