/*
 * SNMPv3 authentication protocols; Sha, Sha1 and Sha256 are aliases that share existing values.
 */
namespace TelvoMex.Core.Snmp
{
    public enum SnmpAuthProtocol
    {
        None = 0,
        MD5 = 1,
        SHA1 = 2,
        SHA256 = 3,
        SHA384 = 4,
        SHA512 = 5,
        Sha = SHA1, Sha1 = SHA1, Sha256 = SHA256
    }
}
