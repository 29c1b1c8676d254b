namespace TelvoMex.Core.Probing
{
    /// <summary>
    /// The protocol an operator picks; the factory maps it to an executor.
    /// </summary>
    public enum ProbeMode
    {
        Icmp = 0,
        Udp = 1,
        TcpSyn = 2,

        /// <summary>ICMP through a raw socket only, never the unprivileged fallbacks; refused where no raw socket opens.</summary>
        RawSocket = 3
    }
}
