using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Lextm.SharpSnmpLib.Messaging;

namespace TelvoMex.Core.Snmp
{
    using Discovery = Lextm.SharpSnmpLib.Messaging.Discovery;

    // Both operations are one-shot, timeout-bound requests to a single endpoint with no state carried between
    // calls.
    public interface ISnmpTransport
    {
        Task<ISnmpMessage> GetResponseAsync(ISnmpMessage request, IPEndPoint endpoint, int timeoutMs, CancellationToken ct);
        /// <summary>
        /// Discovery is the SNMPv3 step that learns the engine before authenticated requests.
        /// </summary>
        Task<ReportMessage> DiscoverAsync(Discovery discovery, IPEndPoint endpoint, int timeoutMs, CancellationToken ct);
    }
}
