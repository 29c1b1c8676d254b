namespace TelvoMex.Core.Snmp;

/// <summary>
/// Version + auth for one SNMP attempt. Users usually leave it as the default
/// (v2c, community "public") and let the discovery layer probe up from there.
/// </summary>
public sealed record SnmpCredentials
{
    public SnmpVersion Version { get; init; } = SnmpVersion.V2c;

    /// <summary>v1/v2c community string. Typically "public" (read) or "private" (write).</summary>
    public string Community { get; init; } = "public";

    /// <summary>v3 USM user name. Ignored for v1/v2c.</summary>
    public string? UserName { get; init; }

    public SnmpAuthProtocol AuthProtocol { get; init; } = SnmpAuthProtocol.None;

    /// <summary>v3 authentication password (used when AuthProtocol != None).</summary>
    public string? AuthPassword { get; init; }

    /// <summary>
    /// PrivProtocol only counts when AuthProtocol is also set. Auth None with any Priv still
    /// derives NoAuthNoPriv, and SecurityLevel reaches AuthPriv only when both are set.
    /// </summary>
    public SnmpPrivProtocol PrivProtocol { get; init; } = SnmpPrivProtocol.None;

    /// <summary>v3 privacy (encryption) password (used when PrivProtocol != None).</summary>
    public string? PrivPassword { get; init; }

    /// <summary>v3 context name (vendor-specific sub-tree selector). Optional.</summary>
    public string? ContextName { get; init; }

    /// <summary>Derives the v3 security level from the configured protocols.</summary>
    public SnmpSecurityLevel SecurityLevel =>
        (AuthProtocol == SnmpAuthProtocol.None || PrivProtocol == SnmpPrivProtocol.None)
            ? (AuthProtocol == SnmpAuthProtocol.None ? SnmpSecurityLevel.NoAuthNoPriv : SnmpSecurityLevel.AuthNoPriv)
            : SnmpSecurityLevel.AuthPriv;

    /// <summary>
    /// A log-safe one-liner: never includes the community or passwords, only
    /// whether the attempt is community-based (community by length) or v3 (auth level).
    /// </summary>
    public string ToLogString() => Version switch
    {
        SnmpVersion.V1 or SnmpVersion.V2c => $"{Version} community=***({Community.Length} chars)",
        SnmpVersion.V3 => $"v3 user={UserName} auth={AuthProtocol} priv={PrivProtocol} level={SecurityLevel}",
        _ => Version.ToString()
    };

    /// <summary>
    /// Routes ToString to ToLogString so that logging or interpolating the record prints no secret.
    /// The default record ToString would list every property, including Community and the
    /// passwords.
    /// </summary>
    public override string ToString() => ToLogString();
}
