/*
 * A connected device session that opens shells by terminal name and can disconnect.
 */
using System;

namespace TelvoMex.Core.Tools
{
    internal interface ICiscoSession : IDisposable
    {
        bool IsConnected { get; }

        ICiscoShell CreateShell(string terminalName);

        void Disconnect();
    }
}
