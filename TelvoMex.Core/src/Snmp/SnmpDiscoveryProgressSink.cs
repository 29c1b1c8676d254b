using System;

namespace TelvoMex.Core.Snmp;

/// <summary>
/// <see cref="IProgress{T}"/> for SNMP discovery that forwards every report
/// to the supplied callback.
/// </summary>
internal sealed class SnmpDiscoveryProgressSink : IProgress<SnmpDiscoveryProgress>
{
    private readonly Action<SnmpDiscoveryProgress> _handler;

    public SnmpDiscoveryProgressSink(Action<SnmpDiscoveryProgress> handler)
    {
        _handler = handler ?? throw new ArgumentNullException(nameof(handler));
    }

    public void Report(SnmpDiscoveryProgress value)
    {
        // Runs the handler synchronously on the reporting thread. Unlike Progress<T>, nothing is
        // posted to a captured context.
        _handler(value);
    }
}
