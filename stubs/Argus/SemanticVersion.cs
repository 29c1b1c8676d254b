// Stand-in for NordeRix.Argus (the maker's update-check client, not served by any registry):
// version ordering for the newer/same/older decision.
namespace NordeRix.Argus;

/// <summary>
/// Orders SemVer strings: numeric core (missing parts count as 0), then a release above any of
/// its pre-releases, then pre-release identifiers left to right (numeric below alphanumeric).
/// Build metadata after <c>'+'</c> and a leading <c>'v'</c> are ignored.
/// </summary>
internal static class SemanticVersion
{
    /// <summary>Negative when <paramref name="a"/> is older, 0 when equal, positive when newer.</summary>
    /// <exception cref="FormatException">Either string is not a version.</exception>
    public static int Compare(string a, string b)
    {
        var (coreA, preA) = Parse(a);
        var (coreB, preB) = Parse(b);
        for (var i = 0; i < Math.Max(coreA.Length, coreB.Length); i++)
        {
            var x = i < coreA.Length ? coreA[i] : 0;
            var y = i < coreB.Length ? coreB[i] : 0;
            if (x != y) return x.CompareTo(y);
        }
        if (preA.Length == 0 || preB.Length == 0) return Math.Sign(preB.Length.CompareTo(preA.Length));
        for (var i = 0; i < Math.Min(preA.Length, preB.Length); i++)
        {
            var numA = long.TryParse(preA[i], out var na);
            var numB = long.TryParse(preB[i], out var nb);
            var c = numA && numB ? na.CompareTo(nb)
                : numA ? -1
                : numB ? 1
                : string.CompareOrdinal(preA[i], preB[i]);
            if (c != 0) return Math.Sign(c);
        }
        return Math.Sign(preA.Length.CompareTo(preB.Length));
    }

    private static (long[] Core, string[] Pre) Parse(string version)
    {
        var v = (version ?? throw new FormatException("no version")).Trim();
        if (v.StartsWith('v') || v.StartsWith('V')) v = v[1..];
        var plus = v.IndexOf('+');
        if (plus >= 0) v = v[..plus];
        var dash = v.IndexOf('-');
        var core = dash >= 0 ? v[..dash] : v;
        var pre = dash >= 0 ? v[(dash + 1)..].Split('.') : [];
        var parts = core.Split('.');
        var numbers = new long[parts.Length];
        for (var i = 0; i < parts.Length; i++)
        {
            if (!long.TryParse(parts[i], System.Globalization.NumberStyles.None, null, out numbers[i]))
                throw new FormatException($"'{version}' is not a version");
        }
        if (pre.Any(string.IsNullOrEmpty)) throw new FormatException($"'{version}' is not a version");
        return (numbers, pre);
    }
}
