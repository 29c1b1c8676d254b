/*
 * Reasons an SNMPv3 user-based security check was refused, with Unrecognised as the zero default.
 */
namespace TelvoMex.Core.Snmp
{
    public enum SnmpUsmRefusal
    {
        Unrecognised = 0,
        UnsupportedSecurityLevel = 1,
        NotInTimeWindow = 2,
        UnknownUserName = 3,
        UnknownEngineId = 4,
        WrongDigest = 5,
        DecryptionError = 6
    }
}
