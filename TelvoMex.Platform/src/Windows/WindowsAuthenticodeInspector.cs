using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32.SafeHandles;

namespace TelvoMex.Platform.Windows;

/// <summary>
/// Asks WinVerifyTrust whether a file carries a valid embedded Authenticode signature.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class WindowsAuthenticodeInspector
{
    /// <summary>INVALID_HANDLE_VALUE, passed as the window handle so that no UI is shown.</summary>
    private static readonly nint InvalidHandleValue = new(-1);

    /// <summary>WTD_UI_NONE: no UI.</summary>
    private const uint WtdUiNone = 2;

    /// <summary>WTD_REVOKE_NONE: do not check revocation.</summary>
    private const uint WtdRevokeNone = 0;

    /// <summary>WTD_CHOICE_FILE: verify a file rather than a catalogue member.</summary>
    private const uint WtdChoiceFile = 1;

    /// <summary>
    /// The verify action leaves state data in hWVTStateData; the close action releases it, so every
    /// verify must be followed by a close.
    /// </summary>
    private const uint WtdStateActionVerify = 1;
    private const uint WtdStateActionClose = 2;

    /// <summary>WTD_REVOCATION_CHECK_NONE: no revocation checking across the chain.</summary>
    private const uint WtdRevocationCheckNone = 0x00000010;

    /// <summary>WTD_CACHE_ONLY_URL_RETRIEVAL: no network retrieval during verification.</summary>
    private const uint WtdCacheOnlyUrlRetrieval = 0x00001000;

    /// <summary>
    /// Field order and types mirror WINTRUST_DATA; reordering or resizing any field breaks what
    /// WinVerifyTrust reads, since cbStruct only reports the total size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WintrustData
    {
        public uint cbStruct;
        public nint pPolicyCallbackData;
        public nint pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public nint pFile;
        public uint dwStateAction;
        public nint hWVTStateData;
        public nint pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public nint pSignatureSettings;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WintrustFileInfo
    {
        public uint cbStruct;
        public nint pcwszFilePath;
        public nint hFile;
        public nint pgKnownSubject;
    }

    /// <summary>
    /// Only the leading members of CRYPT_PROVIDER_SGNR are declared, enough to reach the
    /// certificate chain; the native struct is read, never written.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CryptProviderSgnr
    {
        public uint cbStruct;
        public uint sftVerifyAsOfLow;
        public uint sftVerifyAsOfHigh;
        public uint csCertChain;
        public nint pasCertChain;
    }

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern uint WinVerifyTrust(nint hwnd, ref Guid pgActionID, ref WintrustData pWVTData);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern nint WTHelperProvDataFromStateData(nint hStateData);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern nint WTHelperGetProvSignerFromChain(
        nint pProvData,
        uint idxSigner,
        [MarshalAs(UnmanagedType.Bool)] bool fCounterSigner,
        uint idxCounterSigner);

    /// <summary>
    /// Inspects the signature of an already-open file. Never throws.
    ///
    /// <para><paramref name="file"/> must be an open handle with read access; it is handed to
    /// WinVerifyTrust together with <paramref name="path"/>.</para>
    /// </summary>
    public static AuthenticodeVerdict Inspect(SafeFileHandle file, string? path)
    {
        // Every failure, including an invalid handle, becomes an unsigned verdict so callers only
        // need to inspect the result.
        try
        {
            (uint status, string? signer) = VerifyAndReadSigner(file, path);

            // Only status zero means trusted; a signer name may still be returned when the status
            // is nonzero.
            return status == 0
                ? new AuthenticodeVerdict(Signed: true, SignerCommonName: signer, Detail: null)
                : new AuthenticodeVerdict(Signed: false, SignerCommonName: signer, Detail: $"WinVerifyTrust status 0x{status:X8}");
        }
        catch (Exception ex)
        {
            return new AuthenticodeVerdict(Signed: false, SignerCommonName: null,
                Detail: $"{ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <returns>the WinVerifyTrust status, and the signer's common name when the chain reads
    /// and its direct signer has one.</returns>
    private static (uint Status, string? Signer) VerifyAndReadSigner(SafeFileHandle file, string? path)
    {
        ArgumentNullException.ThrowIfNull(file);
        if (file.IsInvalid || file.IsClosed)
        {
            throw new ArgumentException("the handle is not open", nameof(file));
        }

        // WINTRUST_ACTION_GENERIC_VERIFY_V2 (Wintrust.h).
        Guid actionId = new("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");

        // Keep the handle alive while WinVerifyTrust uses it.
        bool heldRef = false;
        // DangerousAddRef can throw before heldRef is set, which is why the release in the finally
        // is guarded by heldRef.
        file.DangerousAddRef(ref heldRef);

        // The file info is copied into unmanaged memory that WINTRUST_DATA points to.
        WintrustFileInfo fileInfo = new()
        {
            cbStruct = (uint)Marshal.SizeOf<WintrustFileInfo>(),
            pcwszFilePath = Marshal.StringToCoTaskMemUni(path),
            hFile = file.DangerousGetHandle(),
        };
        // Allocated before the try, so an exception from StructureToPtr still reaches the frees
        // below.
        nint pFileInfo = Marshal.AllocCoTaskMem(Marshal.SizeOf<WintrustFileInfo>());

        WintrustData trustData = new()
        {
            cbStruct = (uint)Marshal.SizeOf<WintrustData>(),
            dwUIChoice = WtdUiNone,
            fdwRevocationChecks = WtdRevokeNone,
            dwUnionChoice = WtdChoiceFile,
            pFile = pFileInfo,
            dwStateAction = WtdStateActionVerify,
            dwProvFlags = WtdRevocationCheckNone | WtdCacheOnlyUrlRetrieval
        };

        try
        {
            Marshal.StructureToPtr(fileInfo, pFileInfo, false);

            // Both the path and the open handle are supplied, so WinVerifyTrust reads the bytes
            // through the same handle the caller holds.
            uint status = WinVerifyTrust(InvalidHandleValue, ref actionId, ref trustData);

            // Read the signer from the state data, then release the state data with a
            // second call using the close action.
            string? signer = TryReadSignerCommonName(trustData.hWVTStateData);

            trustData.dwStateAction = WtdStateActionClose;
            WinVerifyTrust(InvalidHandleValue, ref actionId, ref trustData);

            return (status, signer);
        }
        finally
        {
            // The path string and the struct block are separate allocations and both are freed on
            // every exit.
            Marshal.FreeCoTaskMem(fileInfo.pcwszFilePath);
            Marshal.FreeCoTaskMem(pFileInfo);
            if (heldRef)
            {
                file.DangerousRelease();
            }
        }
    }

    /// <summary>The direct signer's common name — the string <see cref="InstallerGate"/>
    /// compares against its trusted set.</summary>
    private static string? TryReadSignerCommonName(nint stateData)
    {
        if (stateData == nint.Zero)
        {
            return null;
        }

        try
        {
            nint provData = WTHelperProvDataFromStateData(stateData);
            if (provData == nint.Zero)
            {
                return null;
            }

            // Index 0 with no counter-signer selects the primary signer.
            nint signer = WTHelperGetProvSignerFromChain(provData, 0, fCounterSigner: false, idxCounterSigner: 0);
            if (signer == nint.Zero)
            {
                return null;
            }

            CryptProviderSgnr nativeSigner = Marshal.PtrToStructure<CryptProviderSgnr>(signer);
            if (nativeSigner.csCertChain == 0 || nativeSigner.pasCertChain == nint.Zero)
            {
                return null;
            }

            // The certificate chain is an array of CRYPT_PROVIDER_CERT structures. Each starts
            // with a cbStruct member, then pCert, which sits after padding at pointer size.
            nint firstCert = Marshal.ReadIntPtr(nativeSigner.pasCertChain, nint.Size);
            if (firstCert == nint.Zero)
            {
                return null;
            }

            using X509Certificate2 cert = new(firstCert);
            string name = cert.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
            return string.IsNullOrWhiteSpace(name) ? null : name;
        }
        catch
        {
            // A failure to read the name is treated as the name being absent.
            return null;
        }
    }
}
