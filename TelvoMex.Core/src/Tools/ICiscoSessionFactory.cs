/*
 * Opens a device session asynchronously from a host, port, credentials and timeout, with a
 * cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TelvoMex.Core.Tools
{
    internal interface ICiscoSessionFactory
    {
        Task<ICiscoSession> ConnectAsync(string host, int port, string username, string password, TimeSpan timeout, CancellationToken ct);
    }
}
