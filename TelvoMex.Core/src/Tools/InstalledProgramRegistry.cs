namespace TelvoMex.Core.Tools;

/// <summary>
/// What the operating system says about programs that installers registered there, when it can say anything at all.
/// </summary>
/// <param name="InstallLocations">
/// Every install folder the operating system reports for a program whose
/// name contains the requested text. Empty doesn't mean the operation succeeded; it means that none of the entries it could read named the program.
/// </param>
/// <param name="FailureReason">
/// When the operating system could not be asked at all —a permission was
/// refused, the list was unreadable — why not. Null when the search ran to completion.
/// </param>
public readonly record struct InstalledProgramSearchResult(
    IReadOnlyList<string> InstallLocations,
    string? FailureReason)
{
    /// The search ran to completion and produced these entries.
    public static InstalledProgramSearchResult Found(IReadOnlyList<string> installLocations)
        => new(installLocations, null);

    /// The search could not run at all; know what blocked it, not only that nothing matched.
    public static InstalledProgramSearchResult Failed(
        string reason,
        IReadOnlyList<string>? installLocations = null)
        => new(installLocations ?? Array.Empty<string>(), reason);

    /// No search was made.
    public static InstalledProgramSearchResult None { get; }
        = new(Array.Empty<string>(), null);
}

/// <summary>
/// An <see cref="IInstalledProgramRegistry"/> for the operating systems it
/// knows nothing about.
/// </summary>
/// <remarks>
/// Deliberately has no side effects: asking the registry must never change it
/// on machines where the lookup is unsupported.
/// </remarks>
public sealed class UnsupportedInstalledProgramRegistry : IInstalledProgramRegistry
{
    /// <summary>
    /// The constructor is private, so Instance is the only object. FindInstallLocations returns
    /// None, which carries no failure reason and no locations. A caller that asked anyway would
    /// therefore see an empty completed search, never a failure. The detector checks IsSupported
    /// first and does not ask at all.
    /// </summary>
    private UnsupportedInstalledProgramRegistry()
    {
    }

    /// A single shared instance: it has no state and no resources to release.
    public static UnsupportedInstalledProgramRegistry Instance { get; } = new();

    /// False: nothing here could be read, so there is nothing to search.
    public bool IsSupported => false;

    /// Nothing to search.
    public InstalledProgramSearchResult FindInstallLocations(string displayNameFragment)
        => InstalledProgramSearchResult.None;
}
