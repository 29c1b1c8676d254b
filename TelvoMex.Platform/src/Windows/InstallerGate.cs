namespace TelvoMex.Platform.Windows;

/// <summary>
/// The signature gate an installer passes before it is started: a trusted signature, from the signer
/// that signed this running copy of TelvoMex.
/// </summary>
/// <remarks>
/// The trusted signer is read from this process's own executable, so an update is only started when it
/// comes from whoever signed the build that is running. An unsigned running build (a developer build)
/// trusts no signer, and every installer is refused as <see cref="InstallerGateDecision.UntrustedSigner"/>.
/// </remarks>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class InstallerGate
{
    private static readonly Lazy<string?> RunningSigner = new(ReadRunningSigner);

    /// <summary>Judges the installer's signature against the running build's signer.</summary>
    public static InstallerGateDecision Decide(AuthenticodeVerdict signature) =>
        Decide(signature, RunningSigner.Value);

    /// <summary>Judges <paramref name="signature"/> against <paramref name="trustedSigner"/>; a null trusted
    /// signer trusts nobody.</summary>
    internal static InstallerGateDecision Decide(AuthenticodeVerdict signature, string? trustedSigner)
    {
        ArgumentNullException.ThrowIfNull(signature);
        if (!signature.Signed)
        {
            return InstallerGateDecision.SignatureInvalid;
        }

        return trustedSigner is not null
            && string.Equals(signature.SignerCommonName, trustedSigner, StringComparison.Ordinal)
            ? InstallerGateDecision.Approved
            : InstallerGateDecision.UntrustedSigner;
    }

    /// <summary>The common name of this executable's verified signer, or null when it is unsigned or unreadable.</summary>
    private static string? ReadRunningSigner()
    {
        var path = Environment.ProcessPath;
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            return null;
        }

        try
        {
            using var own = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            var verdict = WindowsAuthenticodeInspector.Inspect(own.SafeFileHandle, path);
            return verdict.Signed ? verdict.SignerCommonName : null;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
