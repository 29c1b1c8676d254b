namespace TelvoMex.Core.Snmp
{
    /// <summary>
    /// Refused stays apart from TimedOut: the device answered but declined.
    /// </summary>
    public enum SnmpWalkStatus
    {
        Succeeded = 0,
        TimedOut = 1,
        Refused = 2,
        Failed = 3
    }
}
