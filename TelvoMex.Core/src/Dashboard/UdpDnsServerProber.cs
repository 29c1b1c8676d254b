using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using TelvoMex.Core.Probing;
using TelvoMex.Core.Settings;

namespace TelvoMex.Core.Dashboard
{
    /// <summary>
    /// Sends a minimal DNS A query to a target's DNS service over UDP and
    /// times the reply, with its own deadline.
    /// </summary>
    /// <remarks>
    /// The exchange is self-contained — this build's query in, the server's
    /// own reply out. Nothing is sent when the Airgap settings block in-app
    /// DNS or the address is never a probe target.
    /// </remarks>
    public sealed class UdpDnsServerProber : IDnsServerProber
    {
        /// <summary>The DNS port, of course — RFC 1035's UDP service.</summary>
        public const int DnsPort = 53;

        public async Task<DnsServerProbeResult> ProbeAsync(
            IPAddress server, int timeoutMs, CancellationToken ct)
        {
            ArgumentNullException.ThrowIfNull(server);
            ct.ThrowIfCancellationRequested();

            // The Airgap check comes before any socket is opened, so a blocked probe never sends a
            // datagram.
            if (!_airgapPolicy.AllowInAppDns)
                return DnsServerProbeResult.NotChecked(AirgapReason);

            // Addresses that are never a probe target.
            if (ProbeTargetPolicy.IsNeverAProbeTarget(server))
                return DnsServerProbeResult.NotChecked($"{server} is not an address TelvoMex will probe");

            // The deadline runs on the injected TimeProvider, the same clock that measures the
            // round trip.
            using var timeout = new CancellationTokenSource(
                TimeSpan.FromMilliseconds(timeoutMs), Time);
            // Either the caller's token or the deadline ends the send and the receive.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct, timeout.Token);

            bool sent = false;
            try
            {
                using var udp = new UdpClient(server.AddressFamily);
                // Connecting fixes the remote endpoint, so SendAsync and ReceiveAsync need no
                // address of their own.
                udp.Connect(new IPEndPoint(server, Port));

                // Timing starts before the send, so the round trip includes the send itself.
                long start = Time.GetTimestamp();
                await udp.SendAsync(DnsProber.BuildMinimalAQuery(), deadline.Token).ConfigureAwait(false);
                // The flag separates a failure before anything left this host from one after the
                // query went out.
                sent = true;
                await udp.ReceiveAsync(deadline.Token).ConfigureAwait(false);

                // TimeProvider's own elapsed time.
                TimeSpan elapsed = Time.GetElapsedTime(start);
                return DnsServerProbeResult.Answered(elapsed.TotalMilliseconds);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                return DnsServerProbeResult.NoAnswer(timeoutMs);
            }
            catch (SocketException ex) when (!sent)
            {
                // Nothing was sent, so nothing was learned about the server.
                return DnsServerProbeResult.NotChecked($"could not send to {server}: {ex.SocketErrorCode}");
            }
            catch (SocketException ex)
            {
                // An ICMP port unreachable (10054) from a quiet host is a
                // normal "nothing here" — name it rather than hiding it.
                return DnsServerProbeResult.NoAnswer(timeoutMs, ex.SocketErrorCode.ToString());
            }
        }

        /// <summary>
        /// Init-only, so the port can be set to something other than 53 when the prober is built.
        /// </summary>
        internal int Port { get; init; } = DnsPort;

        internal TimeProvider Time { get; init; } = TimeProvider.System;

        public const string AirgapReason =
            "in-app DNS is blocked by the Airgap settings (Also block in-app DNS resolution)";

        private readonly IAirgapPolicy _airgapPolicy;

        public UdpDnsServerProber(IAirgapPolicy airgapPolicy)
        {
            _airgapPolicy = airgapPolicy ?? throw new ArgumentNullException(nameof(airgapPolicy));
        }
    }
}
