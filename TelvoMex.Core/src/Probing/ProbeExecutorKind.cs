/*
 * Internal names for the five concrete probe executors, from raw ICMP to TCP SYN.
 */
namespace TelvoMex.Core.Probing
{
    internal enum ProbeExecutorKind
    {
        RawIcmp = 0,
        DgramIcmp = 1,
        PingIcmp = 2,
        Udp = 3,
        TcpSyn = 4
    }
}
