/*
 * The three SNMPv3 security levels, from no authentication to authenticated and encrypted.
 */
namespace TelvoMex.Core.Snmp
{
    public enum SnmpSecurityLevel
    {
        NoAuthNoPriv = 0,
        AuthNoPriv = 1,
        AuthPriv = 2
    }
}
