namespace TelvoMex.Core.Snmp;

/// <summary>
/// Carries progress of the discovery sweep back to the caller so the UI can show
/// progress.
/// </summary>
public record SnmpDiscoveryProgress(int Completed, int Total, string CurrentHost);
