namespace TelvoMex.Core.Multicast;

/// <summary>
/// DNS resource-record TYPE values (IANA "Resource Record (RR) TYPEs") that the mDNS cache
/// reads out of answers; the numbers are the wire values of RFC 1035, 3596, 2782, 6891 and 4034.
/// </summary>
public enum MdnsDnsType
{
    A = 1,
    NS = 2,
    CNAME = 5,
    SOA = 6,
    PTR = 12,
    MX = 15,
    TXT = 16,
    AAAA = 28,
    SRV = 33,
    OPT = 41,
    NSEC = 47,
    ANY = 255,
}
