using System.Runtime.InteropServices;

namespace TelvoMex.Core.Updates;

/// <summary>
/// Chooses the one download a release offers for this machine, from
/// the assets the release actually carried.  On macOS that is
/// <c>osx-{arch}-dmg</c>, then <c>osx-{arch}</c>, then
/// <c>osx-{arch}-targz</c>.  On Linux it is
/// <c>linux-{arch}-portable</c>, then <c>linux-{arch}</c>.
///
/// The architecture is the one the OS reports.  That way an x64 build
/// running under Rosetta on Apple silicon is offered the arm64 asset.
/// The architecture in the platform RID is the fallback when the OS
/// reports one that none of the builds publish.
///
/// On Windows the install edition decides which line the build
/// follows:
///
/// • a per-user install takes the per-user installer asset
///   (<c>win-{arch}-installer</c>).
/// • a machine install takes the machine installer, derived from the
///   per-user installer asset's URL.
/// • a portable build or an <b>Unknown</b> build takes the portable
///   zip (<c>win-{arch}-portable</c>).  An unknown build is treated
///   as an ordinary one, not a privileged one.
/// </summary>
/// <remarks>
/// Pure: no IO, no clock.  The release's own asset map goes in and
/// the choice comes out, so the rule can be tested without a network.
/// The result is null when the release carried nothing for this
/// platform and architecture.
/// </remarks>
public static class UpdateAssetSelector
{
    /// <summary>
    /// The one download this machine's release offers, or null when
    /// the release carried nothing for it.
    /// </summary>
    /// <param name="downloads">
    /// The parsed release's asset map, from asset name to download URL.
    /// An empty map yields null.
    /// </param>
    /// <param name="platformRid">
    /// The running build's platform RID, e.g. <c>win-x64</c>,
    /// <c>osx-arm64</c> or <c>linux-x64</c>.  Its first segment is the
    /// platform token (<c>win</c>/<c>osx</c>/<c>linux</c>).  The rest
    /// names the architecture the build declares.  Null, empty, an
    /// unrecognized platform, or a malformed RID yields null.
    /// </param>
    /// <param name="osArchitecture">
    /// The CPU the OS reports, e.g.
    /// <c>RuntimeInformation.OSArchitecture</c>.  The RID's own
    /// architecture is used instead when this is not x64, arm64, x86
    /// or arm.
    /// </param>
    /// <param name="edition">
    /// The running build's install edition, which is only consulted for
    /// Windows.
    /// <see cref="InstallEdition.WindowsUser"/> selects the per-user
    /// installer.
    /// <see cref="InstallEdition.WindowsMachine"/> selects the machine
    /// installer derived from the per-user installer asset.
    /// <see cref="InstallEdition.Portable"/> and
    /// <see cref="InstallEdition.Unknown"/> select the portable zip.
    /// </param>
    public static UpdateAssetChoice Choose(
        IReadOnlyDictionary<string, string> downloads,
        string? platformRid,
        Architecture osArchitecture,
        InstallEdition edition)
    {
        // An empty map can hold no match, and a blank RID has no platform token, so both end the
        // choice before any parsing.
        if (downloads.Count == 0 || string.IsNullOrWhiteSpace(platformRid))
        {
            return null;
        }

        // The split is at the first hyphen only, so "linux-musl-x64" gives platform "linux" and
        // architecture text "musl-x64". A hyphen at the first or the last character leaves one
        // side empty, so "-x64" and "win-" yield null.
        var separator = platformRid!.IndexOf('-');
        if (separator <= 0 || separator == platformRid.Length - 1)
        {
            return null;
        }

        var platform = platformRid[..separator];
        // The RID's architecture text is used only as the fallback when the OS reports an
        // architecture outside the four mapped ones.
        var rid = platformRid[(separator + 1)..];
        // The platform token is compared case-sensitively, so "Win-x64" yields null.
        if (platform is not ("win" or "osx" or "linux"))
        {
            return null;
        }

        // The architecture the OS reports decides.  An x64 build running
        // under Rosetta on Apple silicon gets the arm64 asset.  An
        // unrecognized architecture falls back to what the RID declared.
        var arch = osArchitecture switch
        {
            Architecture.X64 => "x64",
            Architecture.Arm64 => "arm64",
            Architecture.X86 => "x86",
            Architecture.Arm => "arm",
            _ => rid,
        };

        // For each platform the keys are tried in order, and the first one present with a
        // non-blank URL wins.
        return platform switch
        {
            "win" => ChooseWindows(downloads, arch, edition),

            // macOS: the disk image first, then the plain asset, then
            // the tarball.
            "osx" => FirstOf(downloads, UpdateAssetHandling.SaveAndHandOff,
                $"osx-{arch}-dmg", $"osx-{arch}", $"osx-{arch}-targz"),

            // Linux: the portable asset first, then the plain one.
            "linux" => FirstOf(downloads, UpdateAssetHandling.SaveAndHandOff,
                $"linux-{arch}-portable", $"linux-{arch}"),

            _ => null,
        };
    }

    private static UpdateAssetChoice? ChooseWindows(
        IReadOnlyDictionary<string, string> downloads,
        string arch,
        InstallEdition edition)
    {
        switch (edition)
        {
            case InstallEdition.WindowsUser:
                // A per-user build takes the release's per-user installer
                // asset.
                return FirstOf(
                    downloads,
                    UpdateAssetHandling.RunInstaller,
                    $"win-{arch}-installer");

            // A null from the derivation is returned as it is. A machine build never falls back to
            // the per-user installer or to the portable zip.
            case InstallEdition.WindowsMachine:
                // A machine build follows the machine installer derived
                // from the release's per-user installer asset.
                return DeriveMachineInstaller(downloads, arch);

            case InstallEdition.Portable:
            case InstallEdition.Unknown:
            // Any other InstallEdition value, including an undefined one cast from an integer,
            // also lands here and takes the portable zip.
            default:
                // Portable and Unknown builds stay on the portable
                // zip.  This fails closed: an unknown build is treated
                // as an ordinary per-user build.
                return FirstOf(
                    downloads,
                    UpdateAssetHandling.SaveAndHandOff,
                    $"win-{arch}-portable");
        }
    }

    /// <summary>
    /// The machine installer a machine-edition build takes, derived
    /// from the release's per-user installer asset
    /// (<c>win-{arch}-installer</c>).  Its URL is taken as it is when
    /// it already names a machine setup (<c>-machine-setup.exe</c>).
    /// Otherwise <c>-setup.exe</c> in the URL is replaced by
    /// <c>-machine-setup.exe</c>.  The result is null when the release
    /// carried no such asset, or when its URL does not end in
    /// <c>-setup.exe</c>.
    /// </summary>
    private static UpdateAssetChoice? DeriveMachineInstaller(
        IReadOnlyDictionary<string, string> downloads,
        string arch)
    {
        // The returned Key stays "win-{arch}-installer" even when the URL is rewritten. Only the
        // URL names the machine installer.
        var bare = $"win-{arch}-installer";
        if (!downloads.TryGetValue(bare, out var bareUrl)
            || string.IsNullOrWhiteSpace(bareUrl))
        {
            return null;
        }

        // Only TelvoMex's own installer names derive a machine line.
        // An unrecognized shape yields no choice rather than a guessed
        // url.
        const string setupSuffix = "-setup.exe";
        // The match ignores case, so a URL ending in "-Setup.EXE" also qualifies.
        if (!bareUrl.EndsWith(setupSuffix, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // This check must come before the rewrite. A URL ending in "-machine-setup.exe" also ends
        // in "-setup.exe", and rewriting it would give "-machine-machine-setup.exe".
        if (bareUrl.EndsWith("-machine-setup.exe", StringComparison.OrdinalIgnoreCase))
        {
            return new UpdateAssetChoice(
                bare,
                bareUrl,
                UpdateAssetHandling.RunInstaller);
        }

        // Example: ".../TelvoMex-1.2-setup.exe" becomes ".../TelvoMex-1.2-machine-setup.exe".
        // Only the final suffix is replaced, and it is always written in lowercase, so
        // "-SETUP.EXE" also becomes "-machine-setup.exe".
        var computedUrl = bareUrl[..^setupSuffix.Length] + "-machine-setup.exe";
        return new UpdateAssetChoice(
            bare,
            computedUrl,
            UpdateAssetHandling.RunInstaller);
    }

    private static UpdateAssetChoice? FirstOf(
        IReadOnlyDictionary<string, string> downloads,
        UpdateAssetHandling handling,
        params string[] keys)
    {
        foreach (var key in keys)
        {
            // A key that is present but has a blank URL counts as absent, and the next key is
            // tried.
            if (downloads.TryGetValue(key, out var url)
                && !string.IsNullOrWhiteSpace(url))
            {
                return new UpdateAssetChoice(key, url, handling);
            }
        }

        // Reached when none of the keys was present with a usable URL.
        return null;
    }
}

/// <summary>
/// The asset the running build should download for an update: the
/// release asset's name, where to fetch it, and what to do with it
/// once it is saved.
/// </summary>
public sealed record UpdateAssetChoice(
    string Key,
    string Url,
    UpdateAssetHandling Handling);
