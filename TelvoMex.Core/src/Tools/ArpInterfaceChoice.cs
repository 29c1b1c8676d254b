namespace TelvoMex.Core.Tools;

/// <summary>
/// A choice in the interface filter: every interface, one interface by name,
/// or the rows that name none. Choices compare by value, so a rebuilt entry
/// equals the one it replaces.
/// </summary>
public sealed class ArpInterfaceChoice : IEquatable<ArpInterfaceChoice>
{
    /// <summary>Displayed for the set that spans every interface.</summary>
    public const string AllLabel = "All";

    /// <summary>Displayed where <see cref="ArpTableReportRow.Interface"/> is blank.</summary>
    public const string UnknownLabel = "unknown";

    /// <summary>Tags a real adapter that happens to carry a reserved name.</summary>
    public const string InterfaceSuffix = " (interface)";

    /// <summary>
    /// The kinds of choice. They are told apart by kind rather than by
    /// comparing the label, so a real adapter called exactly <c>All</c> or
    /// <c>unknown</c> still counts as a named interface.
    /// </summary>
    public enum ChoiceKind
    {
        /// <summary>The fixed <see cref="All"/> choice.</summary>
        All,

        /// <summary>
        /// An interface BY NAME, held in <see cref="InterfaceName"/>.
        /// </summary>
        Named,

        /// <summary>The fixed <see cref="Unknown"/> choice.</summary>
        Unknown,
    }

    /// <summary>
    /// Only the factories call this, so a Named choice always has a non-blank name and the two sets
    /// always have an empty one.
    /// </summary>
    private ArpInterfaceChoice(ChoiceKind kind, string interfaceName)
    {
        Kind = kind;
        InterfaceName = interfaceName;
    }

    /// <summary>An interface BY NAME.</summary>
    public static ArpInterfaceChoice Named(string interfaceName)
    {
        // The null check comes first so that null raises ArgumentNullException rather than the
        // blank-name ArgumentException.
        ArgumentNullException.ThrowIfNull(interfaceName);

        // A blank name belongs to the Unknown set, not to a named choice.
        if (string.IsNullOrWhiteSpace(interfaceName))
            throw new ArgumentException(
                "A named interface choice must carry a name; the unnamed rows are Unknown.",
                nameof(interfaceName));

        return new ArpInterfaceChoice(ChoiceKind.Named, interfaceName);
    }

    /// <summary>The fixed <see cref="AllLabel"/> choice.</summary>
    public static ArpInterfaceChoice All { get; } = new(ChoiceKind.All, "");

    /// <summary>The fixed <see cref="UnknownLabel"/> choice.</summary>
    public static ArpInterfaceChoice Unknown { get; } = new(ChoiceKind.Unknown, "");

    /// <summary>Which of the set choices this is.</summary>
    public ChoiceKind Kind { get; }

    /// <summary>The interface BY NAME; empty for the sets.</summary>
    public string InterfaceName { get; }

    /// <summary>
    /// The display label for the dropdown: the plain sets, or the name -- with
    /// the interface tagged -- for a real adapter named exactly as one of them.
    /// </summary>
    public string Label => Kind switch
    {
        ChoiceKind.All => AllLabel,
        ChoiceKind.Unknown => UnknownLabel,
        // Tag a name that, with any tags stripped, reads as one of the sets.
        _ => ReadsAsASentinel(InterfaceName) ? $"{InterfaceName}{InterfaceSuffix}" : InterfaceName
    };

    /// <summary>
    /// Every trailing suffix is stripped before comparing. For example, an adapter really named
    /// "All (interface)" gets the label "All (interface) (interface)", so it never shares a label
    /// with the adapter named "All", which shows as "All (interface)".
    /// </summary>
    private static bool ReadsAsASentinel(string name)
    {
        string unsuffixed = name;
        while (unsuffixed.EndsWith(InterfaceSuffix, StringComparison.Ordinal))
            unsuffixed = unsuffixed[..^InterfaceSuffix.Length];
        return string.Equals(unsuffixed, AllLabel, StringComparison.Ordinal)
            || string.Equals(unsuffixed, UnknownLabel, StringComparison.Ordinal);
    }

    /// <summary>Whether <paramref name="row"/> is in this set.</summary>
    public bool Matches(ArpTableReportRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // Null, empty and whitespace-only names all count as unnamed. Such rows match only All and
        // Unknown, never a Named choice.
        bool unnamed = string.IsNullOrWhiteSpace(row.Interface);
        return Kind switch
        {
            ChoiceKind.All => true,
            ChoiceKind.Unknown => unnamed,
            _ => !unnamed && string.Equals(row.Interface, InterfaceName, StringComparison.Ordinal)
        };
    }

    /// <summary>
    /// Kind is compared before the name, so Named("All") never equals All. Names are compared
    /// ordinally, so names differing only in case are distinct choices.
    /// </summary>
    public bool Equals(ArpInterfaceChoice? other) =>
        other is not null && other.Kind == Kind
            && string.Equals(other.InterfaceName, InterfaceName, StringComparison.Ordinal);

    public override bool Equals(object? obj) => Equals(obj as ArpInterfaceChoice);

    /// <summary>
    /// Uses the same ordinal comparison as Equals, so equal choices always hash alike.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(Kind, StringComparer.Ordinal.GetHashCode(InterfaceName));

    public override string ToString() => Label;
}
