namespace TelvoMex.App.CommandLine
{
    /// <summary>
    /// Specifies the CLI mode of operation.
    /// </summary>
    internal enum CliMode
    {
        /// <summary>Trace mode (default) - discovers network path to target.</summary>
        Trace,
        /// <summary>Monitor mode - displays live ping statistics.</summary>
        Monitor,
        /// <summary>iPerf mode - runs bandwidth/performance test to target.</summary>
        IPerf,
        /// <summary>OUI lookup mode - resolves MAC vendor.</summary>
        OuiLookup,
        /// <summary>SNMP mode - polls device via SNMP.</summary>
        Snmp,
        /// <summary>Multicast mode - tests multicast joinability and TTL.</summary>
        Multicast,
        /// <summary>CDP/LLDP mode - discovers network neighbors via CDP or LLDP.</summary>
        CdpLldp
    }
}
