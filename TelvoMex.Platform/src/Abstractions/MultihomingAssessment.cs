namespace TelvoMex.Platform.Abstractions;

/// <summary>
/// The answer to "do the IP path probes reach the internet through more than one adapter?".
/// </summary>
public readonly record struct MultihomingAssessment(
    MultihomingVerdict Verdict,
    string Headline,
    string Detail,
    IReadOnlySet<string> RoutedInterfaceNames
)
{
    /// <summary>
    /// Counts set entries, so duplicate names collapse under the set's comparer.
    /// </summary>
    public int InterfaceCount => RoutedInterfaceNames.Count;
    /// <summary>
    /// Only MultiHomed counts here; PossiblyMultiHomed has its own flag.
    /// </summary>
    public bool IsMultiHomed => Verdict == MultihomingVerdict.MultiHomed;
    public bool IsPossiblyMultiHomed => Verdict == MultihomingVerdict.PossiblyMultiHomed;
}
