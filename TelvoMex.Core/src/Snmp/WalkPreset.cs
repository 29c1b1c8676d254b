namespace TelvoMex.Core.Snmp;

/// <summary>A selectable OID group on the SNMP Walker page</summary>
public record WalkPreset(string Label, string Oid, string Description);
