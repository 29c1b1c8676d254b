using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using TelvoMex.Core.Settings;

namespace TelvoMex.Core.Probing;

// Shared home of the offline-chain setting for TLS connections made by the inspectors.
public static class TlsInspection
{
    // Chains verify with revocation disabled (CRL fetching would hit the network).
    public static X509ChainPolicy OfflineChainPolicy() => new()
    {
        RevocationMode = X509RevocationMode.NoCheck,
        DisableCertificateDownloads = true,
    };

    // Chains are built offline unless both external enrichment and in-app DNS are allowed.
    public static bool BuildsChainsOffline(IAirgapPolicy airgap)
    {
        ArgumentNullException.ThrowIfNull(airgap);
        // Either permission being withheld is enough to force offline chains; both must be granted
        // before online revocation and certificate downloads are allowed.
        return !airgap.AllowExternalEnrichment || !airgap.AllowInAppDns;
    }

    /// <summary>
    /// A null airgap policy throws from BuildsChainsOffline, after the host and callback checks.
    /// </summary>
    public static SslClientAuthenticationOptions ClientOptions(
        string targetHost, RemoteCertificateValidationCallback validation, IAirgapPolicy airgap)
    {
        ArgumentNullException.ThrowIfNull(targetHost);
        ArgumentNullException.ThrowIfNull(validation);
        var ssl = new SslClientAuthenticationOptions
        {
            TargetHost = targetHost,
            RemoteCertificateValidationCallback = validation,
        };
        // Both the chain policy and the revocation mode are set, so revocation is off through
        // either setting the platform consults.
        if (BuildsChainsOffline(airgap))
        {
            // A fresh policy per call, so no two options objects share one mutable chain policy.
            ssl.CertificateChainPolicy = OfflineChainPolicy();
            ssl.CertificateRevocationCheckMode = X509RevocationMode.NoCheck;
        }
        return ssl;
    }

    // Inspection handler: no redirects, no proxy, and the presented certificate is accepted so the
    // endpoint can be inspected whatever its trust state. The TLS version is left at the
    // platform default — the diagnostic wants the negotiated reality, including legacy endpoints.
    public static SocketsHttpHandler InspectionHttpHandler(TimeSpan connectTimeout, IAirgapPolicy airgap) => new()
    {
        AllowAutoRedirect = false,
        UseProxy = false,
        ConnectTimeout = connectTimeout,
        SslOptions = ClientOptions(string.Empty, (_, _, _, _) => true, airgap),
    };
}
