namespace TelvoMex.Core.Probing
{
    /// <summary>
    /// The protocol an operator picks; the factory maps it to an executor.
    /// </summary>
    public enum ProbeMode
    {
        Icmp = 0,
        Udp = 1,
        TcpSyn = 2
    }
}
