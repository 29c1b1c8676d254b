/*
 * SNMP protocol versions 1, 2c and 3, numbered from zero.
 */
namespace TelvoMex.Core.Snmp
{
    public enum SnmpVersion
    {
        V1 = 0,
        V2c = 1,
        V3 = 2
    }
}
