using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Extensions.Logging;
using TelvoMex.Core.Settings;

namespace TelvoMex.Core.Probing;

/// <summary>
/// Per-service verification. When a TCP port is open but we don't know
/// WHAT's listening, we peek at it:
///
///   • Connect → if it's a common TLS port → complete handshake WITHOUT certificate
///     validation and extract subject/issuer/expiry/SANs
///   • Connect → if it's a web port (80/443) → HTTP HEAD
///   • Connect → otherwise → read whatever banner the service sends (no auth attempt)
///
/// The collected evidence is turned into an overall health classification.
/// </summary>
public static class ServiceVerifier
{
    /// <summary>
    /// Bounds both the TCP connect and the TLS handshake or HTTP request, so one attempt waits at
    /// most about 5 seconds.
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Only a single read of up to 256 bytes is taken, so a longer banner is cut off and the rest
    /// is never read.
    /// </summary>
    private const int MaxBannerBytes = 256;
    /// <summary>
    /// Counted separately from the connect timeout, so a silent service costs up to 5 seconds to
    /// connect plus 2 to wait for a banner.
    /// </summary>
    private static readonly TimeSpan BannerTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Comprehensive service verification. Returns TLS cert data, HTTP status,
    /// banner text, and an overall health classification.
    /// </summary>
    public static async Task<ServiceVerificationResult> VerifyAsync(
        string ip, int port, string? hostname,
        IAirgapPolicy airgap, CancellationToken ct,
        ILogger? logger = null)
    {
        TlsCertInfo? tlsInfo = null;
        HttpStatusInfo? httpInfo = null;
        string? banner = null;
        ServiceHealth status = ServiceHealth.Unknown;

        logger?.LogDebug("ServiceVerifier: starting verification of {Ip}:{Port} (hostname={Hostname})",
            ip, port, hostname ?? "(none)");

        try
        {
            // Try TLS first for any port that commonly uses wrapped TLS
            bool isTlsCandidate = port is 443 or 8443 or 993 or 995 or 465;
            // Kept apart from tlsInfo being null, because DetermineHealth rates a failed grab on a
            // TLS port as Warning rather than Unknown.
            bool tlsGrabFailed = false;
            if (isTlsCandidate)
            {
                logger?.LogDebug("ServiceVerifier: attempting TLS cert grab on {Ip}:{Port}", ip, port);
                tlsInfo = await GrabTlsCertAsync(ip, port, hostname, airgap, ct).ConfigureAwait(false);
                if (tlsInfo != null)
                {
                    logger?.LogDebug("ServiceVerifier: TLS cert subject={Subject}, issuer={Issuer}, expiry={Expiry}, chainValid={Valid}, daysUntilExpiry={Days}",
                        tlsInfo.Subject, tlsInfo.Issuer, tlsInfo.Expiry,
                        tlsInfo.ChainValid, tlsInfo.DaysUntilExpiry);
                }
                else
                {
                    tlsGrabFailed = true;
                    logger?.LogWarning("ServiceVerifier: TLS cert grab FAILED for {Ip}:{Port} — likely cert issue (expired, self-signed, or handshake error)",
                        ip, port);
                }
            }

            // Try HTTP/HTTPS for common web ports
            if (port is 80 or 443)
            {
                logger?.LogDebug("ServiceVerifier: attempting HTTP HEAD on {Ip}:{Port}", ip, port);
                httpInfo = await CheckHttpAsync(ip, port, hostname, airgap, ct).ConfigureAwait(false);
                if (httpInfo != null)
                {
                    logger?.LogDebug("ServiceVerifier: HTTP status={StatusCode}, server={Server}, success={IsSuccess}",
                        httpInfo.StatusCode, httpInfo.Server ?? "(none)", httpInfo.IsSuccess);
                }
                else
                {
                    logger?.LogDebug("ServiceVerifier: HTTP check returned null for {Ip}:{Port}", ip, port);
                }
            }
            // Try banner grab for non-HTTP, non-TLS services
            else if (tlsInfo == null)
            {
                logger?.LogDebug("ServiceVerifier: attempting banner grab on {Ip}:{Port}", ip, port);
                banner = await GrabBannerAsync(ip, port, ct).ConfigureAwait(false);
                if (banner != null)
                {
                    logger?.LogDebug("ServiceVerifier: banner received ({Len} chars): {Banner}",
                        banner.Length, banner.Length > 80 ? banner[..80] + "..." : banner);
                }
                else
                {
                    logger?.LogDebug("ServiceVerifier: no banner received from {Ip}:{Port}", ip, port);
                }
            }

            status = DetermineHealth(tlsInfo, httpInfo, banner, tlsGrabFailed);
            logger?.LogDebug("ServiceVerifier: result for {Ip}:{Port} — health={Health}", ip, port, status);
        }
        catch (OperationCanceledException)
        {
            logger?.LogDebug("ServiceVerifier: verification cancelled for {Ip}:{Port}", ip, port);
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "ServiceVerifier: unexpected error verifying {Ip}:{Port}", ip, port);
            status = ServiceHealth.Error;
        }

        return new ServiceVerificationResult(tlsInfo, httpInfo, banner, status);
    }

    /// <summary>
    /// Attempt a TLS handshake and extract the server certificate. This works
    /// even if the cert is expired, self-signed, or the hostname doesn't match
    /// (we don't validate — this is a monitoring tool, not a client application).
    /// Whether the chain validated is recorded in the result. The airgap policy
    /// is passed through to the client options.
    /// </summary>
    internal static async Task<TlsCertInfo?> GrabTlsCertAsync(
        string ip, int port, string? hostname, IAirgapPolicy airgap, CancellationToken ct)
    {
        try
        {
            using var client = new TcpClient();
            using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            connectCts.CancelAfter(ConnectTimeout);

            await client.ConnectAsync(IPAddress.Parse(ip), port, connectCts.Token)
                        .ConfigureAwait(false);

            // Set inside the validation callback during the handshake, so it is only meaningful
            // after AuthenticateAsClientAsync returns.
            var chainValid = true;
            using var sslStream = new SslStream(client.GetStream(), leaveInnerStreamOpen: false);

            // The certificate host falls back to the IP when there is no hostname, so a name
            // mismatch will usually mark the chain invalid.
            var authOptions = TlsInspection.ClientOptions(hostname ?? ip, (_, certificate, chain, sslPolicyErrors) =>
            {
                chainValid = (sslPolicyErrors == SslPolicyErrors.None);
                // Accepting every certificate means an expired or self-signed one is still read
                // here; trust is reported only through chainValid.
                return true; // always accept — we want to see the cert regardless
            }, airgap);

            await sslStream.AuthenticateAsClientAsync(authOptions, connectCts.Token)
                             .ConfigureAwait(false);

            var cert = sslStream.RemoteCertificate;
            if (cert is null)
                return null;

            using var x509 = new X509Certificate2(cert);

            var expiry = new DateTimeOffset(x509.NotAfter.ToUniversalTime(), TimeSpan.Zero);
            // The fraction is truncated toward zero, so 0.9 days left gives 0 and a cert expired
            // by 0.9 days also gives 0; both count as Error in DetermineHealth.
            var daysUntilExpiry = (int)(expiry - DateTimeOffset.UtcNow).TotalDays;

            return new TlsCertInfo(
                Subject: x509.GetNameInfo(X509NameType.SimpleName, false) ?? x509.Subject,
                Issuer: x509.GetNameInfo(X509NameType.SimpleName, true) ?? x509.Issuer,
                Expiry: expiry,
                ChainValid: chainValid,
                DaysUntilExpiry: daysUntilExpiry,
                Sans: ExtractSans(x509)
            );
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return null;
        }
        catch
        {
            return null; // TCP unreachable or not TLS — that's fine
        }
    }

    /// <summary>
    /// Simple HTTP HEAD request. Records what the host answers; no body,
    /// no query strings.
    /// </summary>
    internal static async Task<HttpStatusInfo?> CheckHttpAsync(
        string ip, int port, string? hostname, IAirgapPolicy airgap, CancellationToken ct)
    {
        try
        {
            var scheme = port == 443 ? "https" : "http";
            var hostHeader = hostname ?? ip;

            using var handler = TlsInspection.InspectionHttpHandler(ConnectTimeout, airgap);
            using var httpClient = new HttpClient(handler) { Timeout = ConnectTimeout };
            // The URL targets the IP directly while the Host header carries the name, so virtual
            // hosts still answer for the intended site.
            var request = new HttpRequestMessage(HttpMethod.Head, $"{scheme}://{ip}:{port}/");
            // With no hostname the Host header is just the IP.
            request.Headers.Host = hostHeader;

            // The caller's token is passed directly; the 5-second limit comes from
            // HttpClient.Timeout, whose expiry appears as an OperationCanceledException and is
            // caught as null below.
            using var response = await httpClient.SendAsync(request, ct).ConfigureAwait(false);

            var server = response.Headers.Server?.ToString();

            return new HttpStatusInfo(
                StatusCode: (int)response.StatusCode,
                Server: string.IsNullOrEmpty(server) ? null : server,
                IsSuccess: response.IsSuccessStatusCode
            );
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return null;
        }
        catch
        {
            return null; // service not there
        }
    }

    /// <summary>
    /// Read the service banner by connecting and reading whatever the server
    /// sends first. No auth attempt — this is just identification.
    /// </summary>
    private static async Task<string?> GrabBannerAsync(string ip, int port, CancellationToken ct)
    {
        try
        {
            using var client = new TcpClient();
            using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            connectCts.CancelAfter(ConnectTimeout);

            await client.ConnectAsync(IPAddress.Parse(ip), port, connectCts.Token)
                        .ConfigureAwait(false);

            var stream = client.GetStream();
            var buffer = new byte[MaxBannerBytes];

            using var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            readCts.CancelAfter(BannerTimeout);

            var bytesRead = await stream.ReadAsync(buffer.AsMemory(0, MaxBannerBytes), readCts.Token)
                                         .ConfigureAwait(false);

            // Zero bytes means the peer closed without sending anything, which is treated the same
            // as no banner.
            if (bytesRead <= 0)
                return null;

            // Non-ASCII bytes are replaced during decoding, and trimming can leave an empty
            // string, which is still non-null and counts as Healthy.
            return Encoding.ASCII.GetString(buffer, 0, bytesRead).Trim();
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return null;
        }
        catch
        {
            return null; // service silent or not there
        }
    }

    /// <summary>
    /// Determine overall service health from the collected evidence.
    /// </summary>
    internal static ServiceHealth DetermineHealth(
        TlsCertInfo? tls, HttpStatusInfo? http, string? banner, bool tlsGrabFailed = false)
    {
        // A failed TLS grab with no other evidence skips this check so that it reaches the Warning
        // rule below.
        if (tls is null && http is null && banner is null && !tlsGrabFailed)
            return ServiceHealth.Unknown;

        // TLS checks
        if (tls is not null)
        {
            // Checked before HTTP, so an untrusted or expired cert outweighs a successful HTTP
            // response.
            if (!tls.ChainValid || tls.DaysUntilExpiry <= 0)
                return ServiceHealth.Error; // expired or untrusted cert

            // Range from 1 to 30 days left.
            if (tls.DaysUntilExpiry <= 30)
                return ServiceHealth.Warning; // cert expiring soon
        }

        // TLS grab failed — likely an expired/self-signed cert or a handshake error.
        if (tlsGrabFailed)
            return ServiceHealth.Warning;

        // HTTP checks
        if (http is not null)
        {
            if (http.StatusCode >= 500)
                return ServiceHealth.Error; // server error
            if (http.StatusCode >= 400)
                return ServiceHealth.Warning; // client error (bad request, etc.)
            // A 1xx status or a non-redirect 3xx falls through to the TLS and banner rules.
            if (http.IsSuccess || http.IsRedirect)
                return ServiceHealth.Healthy;
        }

        // If TLS is valid and we had a connection, healthy
        if (tls is not null && tls.ChainValid && tls.DaysUntilExpiry > 30)
            return ServiceHealth.Healthy;

        // Banner only, no specific verification
        if (banner is not null)
            return ServiceHealth.Healthy; // it responded, at least

        return ServiceHealth.Unknown;
    }

    /// <summary>
    /// Extract Subject Alternative Names from an X509 certificate.
    /// Returns comma-separated SAN values, or null if none found.
    /// </summary>
    private static string? ExtractSans(X509Certificate2 cert)
    {
        try
        {
            var sanExtension = cert.Extensions
                .Cast<X509Extension>()
                .FirstOrDefault(e => e.Oid?.Value == "2.5.29.17"); // Subject Alternative Name

            if (sanExtension is null)
                return null;

            // Format is like "DNS Name=hostname.local, DNS:other.local, IPAddress:10.0.0.1"
            var formatted = sanExtension.Format(multiLine: false);
            if (string.IsNullOrWhiteSpace(formatted))
                return null;

            // Extract just the DNS names
            var parts = formatted.Split(new[] { ", ", "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)
                                   .Select(s => s.Trim())
                                   .Where(s => s.StartsWith("DNS Name=", StringComparison.OrdinalIgnoreCase)
                                            || s.StartsWith("DNS:", StringComparison.OrdinalIgnoreCase))
                                   .Select(s => s.StartsWith("DNS Name=", StringComparison.OrdinalIgnoreCase)
                                               ? s.Substring("DNS Name=".Length)
                                               : s.Substring("DNS:".Length))
                                   .Where(s => !string.IsNullOrEmpty(s));

            var sanList = parts.ToList();
            return sanList.Count > 0 ? string.Join(", ", sanList) : null;
        }
        catch
        {
            return null;
        }
    }
}
