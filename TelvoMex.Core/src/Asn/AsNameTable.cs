namespace TelvoMex.Core.Asn;

public sealed class AsNameTable
{
    private readonly Dictionary<int, string> _names;

    private AsNameTable(Dictionary<int, string> names) => _names = names;

    public int Count => _names.Count;

    /// <summary>The holder of an ASN, or <c>null</c> when the table does not name it.</summary>
    public string? Lookup(int asn)
        => _names.TryGetValue(asn, out var name) ? name : null;

    /// <summary>
    /// TSV with a header row: <c>asn&lt;TAB&gt;as_name</c>. Blank lines, <c>#</c> comments, rows
    /// without a numeric ASN, empty names and registry sentinels are skipped.
    /// </summary>
    public static AsNameTable ParseFromTsv(TextReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);

        var dict = new Dictionary<int, string>();
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            // Both blank lines and lines that are comments after leading whitespace are dropped
            // before the tab split.
            if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith('#')) continue;
            var tab = line.IndexOf('\t');
            if (tab < 0) continue;
            // This also drops the header row, whose first field is not numeric.
            if (!int.TryParse(line.AsSpan(0, tab).Trim(), out var asn)) continue;
            var name = line[(tab + 1)..].Trim();
            if (name.Length == 0 || IsSentinel(name)) continue;
            // A repeated ASN keeps the last row's name.
            dict[asn] = name;
        }
        return new AsNameTable(dict);
    }

    /// <summary>
    /// Registry markings that stand in for a holder name on numbers with no holder. Rows carrying
    /// one of these are not treated as names.
    /// </summary>
    public static readonly IReadOnlyList<string> RegistrySentinels = ["UNASSIGNED", "UNALLOCATED"];

    private static bool IsSentinel(string name)
    {
        foreach (var sentinel in RegistrySentinels)
            if (string.Equals(name, sentinel, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    public static AsNameTable Empty { get; } = new(new Dictionary<int, string>());
}
