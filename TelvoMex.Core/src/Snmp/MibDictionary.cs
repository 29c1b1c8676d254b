namespace TelvoMex.Core.Snmp;

/// <summary>
/// Names for the well-known MIB-2 objects (RFC 1213, RFC 2863, RFC 3418 and friends), so walk rows
/// read "sysName.0" or "ifDescr.2" instead of bare numbers. An OID below a known object keeps its
/// instance suffix; an OID under no known object resolves to itself.
/// </summary>
public sealed class MibDictionary
{
    private static readonly (string Oid, string Name)[] WellKnown =
    [
        ("1.3.6.1.2.1", "mib-2"),
        ("1.3.6.1.2.1.1", "system"),
        ("1.3.6.1.2.1.1.1", "sysDescr"), ("1.3.6.1.2.1.1.2", "sysObjectID"), ("1.3.6.1.2.1.1.3", "sysUpTime"),
        ("1.3.6.1.2.1.1.4", "sysContact"), ("1.3.6.1.2.1.1.5", "sysName"), ("1.3.6.1.2.1.1.6", "sysLocation"),
        ("1.3.6.1.2.1.1.7", "sysServices"), ("1.3.6.1.2.1.1.8", "sysORLastChange"), ("1.3.6.1.2.1.1.9", "sysORTable"),
        ("1.3.6.1.2.1.1.9.1.2", "sysORID"), ("1.3.6.1.2.1.1.9.1.3", "sysORDescr"), ("1.3.6.1.2.1.1.9.1.4", "sysORUpTime"),
        ("1.3.6.1.2.1.2", "interfaces"), ("1.3.6.1.2.1.2.1", "ifNumber"), ("1.3.6.1.2.1.2.2", "ifTable"), ("1.3.6.1.2.1.2.2.1", "ifEntry"),
        ("1.3.6.1.2.1.2.2.1.1", "ifIndex"), ("1.3.6.1.2.1.2.2.1.2", "ifDescr"), ("1.3.6.1.2.1.2.2.1.3", "ifType"),
        ("1.3.6.1.2.1.2.2.1.4", "ifMtu"), ("1.3.6.1.2.1.2.2.1.5", "ifSpeed"), ("1.3.6.1.2.1.2.2.1.6", "ifPhysAddress"),
        ("1.3.6.1.2.1.2.2.1.7", "ifAdminStatus"), ("1.3.6.1.2.1.2.2.1.8", "ifOperStatus"), ("1.3.6.1.2.1.2.2.1.9", "ifLastChange"),
        ("1.3.6.1.2.1.2.2.1.10", "ifInOctets"), ("1.3.6.1.2.1.2.2.1.11", "ifInUcastPkts"), ("1.3.6.1.2.1.2.2.1.12", "ifInNUcastPkts"),
        ("1.3.6.1.2.1.2.2.1.13", "ifInDiscards"), ("1.3.6.1.2.1.2.2.1.14", "ifInErrors"), ("1.3.6.1.2.1.2.2.1.15", "ifInUnknownProtos"),
        ("1.3.6.1.2.1.2.2.1.16", "ifOutOctets"), ("1.3.6.1.2.1.2.2.1.17", "ifOutUcastPkts"), ("1.3.6.1.2.1.2.2.1.18", "ifOutNUcastPkts"),
        ("1.3.6.1.2.1.2.2.1.19", "ifOutDiscards"), ("1.3.6.1.2.1.2.2.1.20", "ifOutErrors"), ("1.3.6.1.2.1.2.2.1.21", "ifOutQLen"),
        ("1.3.6.1.2.1.2.2.1.22", "ifSpecific"),
        ("1.3.6.1.2.1.4", "ip"), ("1.3.6.1.2.1.4.20", "ipAddrTable"), ("1.3.6.1.2.1.4.20.1.1", "ipAdEntAddr"),
        ("1.3.6.1.2.1.4.20.1.2", "ipAdEntIfIndex"), ("1.3.6.1.2.1.4.20.1.3", "ipAdEntNetMask"),
        ("1.3.6.1.2.1.4.21", "ipRouteTable"), ("1.3.6.1.2.1.4.22", "ipNetToMediaTable"),
        ("1.3.6.1.2.1.4.22.1.2", "ipNetToMediaPhysAddress"), ("1.3.6.1.2.1.4.22.1.3", "ipNetToMediaNetAddress"),
        ("1.3.6.1.2.1.4.24", "ipForward"),
        ("1.3.6.1.2.1.5", "icmp"), ("1.3.6.1.2.1.6", "tcp"), ("1.3.6.1.2.1.7", "udp"), ("1.3.6.1.2.1.11", "snmp"),
        ("1.3.6.1.2.1.17", "dot1dBridge"), ("1.3.6.1.2.1.17.4.3", "dot1dTpFdbTable"),
        ("1.3.6.1.2.1.25", "host"), ("1.3.6.1.2.1.25.1.1", "hrSystemUptime"), ("1.3.6.1.2.1.25.2.3", "hrStorageTable"),
        ("1.3.6.1.2.1.25.3.2", "hrDeviceTable"), ("1.3.6.1.2.1.25.3.3.1.2", "hrProcessorLoad"),
        ("1.3.6.1.2.1.31", "ifMIB"), ("1.3.6.1.2.1.31.1.1", "ifXTable"), ("1.3.6.1.2.1.31.1.1.1", "ifXEntry"),
        ("1.3.6.1.2.1.31.1.1.1.1", "ifName"), ("1.3.6.1.2.1.31.1.1.1.6", "ifHCInOctets"), ("1.3.6.1.2.1.31.1.1.1.10", "ifHCOutOctets"),
        ("1.3.6.1.2.1.31.1.1.1.15", "ifHighSpeed"), ("1.3.6.1.2.1.31.1.1.1.18", "ifAlias"),
        ("1.0.8802.1.1.2", "lldpMIB"), ("1.0.8802.1.1.2.1.4.1", "lldpRemTable"),
        ("1.3.6.1.4.1", "enterprises"), ("1.3.6.1.4.1.9.9.23", "ciscoCdpMIB"), ("1.3.6.1.4.1.9.9.23.1.2.1", "cdpCacheTable"),
        ("1.3.6.1.6.3.10.2.1", "snmpEngine"), ("1.3.6.1.6.3.10.2.1.1", "snmpEngineID"),
        ("1.3.6.1.6.3.10.2.1.2", "snmpEngineBoots"), ("1.3.6.1.6.3.10.2.1.3", "snmpEngineTime"),
        ("1.3.6.1.6.3.15.1.1", "usmStats"),
    ];

    private readonly Dictionary<string, string> _names = WellKnown.ToDictionary(e => e.Oid, e => e.Name, StringComparer.Ordinal);

    /// <summary>
    /// The name of <paramref name="oid"/>: "1.3.6.1.2.1.1.5.0" gives "sysName.0", "1.3.6.1.2.1.2.2.1.6"
    /// gives "ifPhysAddress"; the longest known prefix wins and an unknown OID comes back unchanged.
    /// </summary>
    public string Resolve(string oid)
    {
        ArgumentNullException.ThrowIfNull(oid);
        var numeric = oid.Trim().TrimStart('.');
        for (var prefix = numeric; prefix.Length > 0; prefix = prefix[..Math.Max(prefix.LastIndexOf('.'), 0)])
        {
            if (_names.TryGetValue(prefix, out var name))
                return prefix.Length == numeric.Length ? name : name + numeric[prefix.Length..];
        }
        return numeric;
    }
}
