/*
 * SNMPv3 privacy ciphers; Aes and Aes128 are aliases of AES128.
 */
namespace TelvoMex.Core.Snmp
{
    public enum SnmpPrivProtocol
    {
        None = 0,
        DES = 1,
        AES128 = 2,
        AES192 = 3,
        AES256 = 4,
        Aes = AES128, Aes128 = AES128
    }
}
