namespace TelvoMex.Core.Snmp;

/// <summary>
/// Marks an SNMPv3 exchange refused by the agent, with the sanitized reason as the message.
/// </summary>
internal sealed class SnmpRefusedException : Exception
{
    /// <param name="reason">The already-sanitized reason text.</param>
    public SnmpRefusedException(string reason) : base(reason)
    {
    }

    /// <summary>Overload carrying the classified USM credential refusal.</summary>
    /// <param name="reason">The already-sanitized reason text.</param>
    /// <param name="usmRefusal">Which USM credential the agent refused.</param>
    public SnmpRefusedException(string reason, SnmpUsmRefusal usmRefusal) : base(reason)
    {
        // Only this overload sets UsmRefusal. The single-argument constructor leaves it null,
        // which means nothing is known about the credential.
        UsmRefusal = usmRefusal;
    }

    /// <summary>
    /// Which SNMPv3 User-based Security Model credential was refused; <c>null</c> when
    /// nothing is known about a credential.
    /// </summary>
    public SnmpUsmRefusal? UsmRefusal { get; }
}
