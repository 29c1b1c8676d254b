namespace TelvoMex.Core.Tools;

/// <summary>
/// One ARP/neighbor-table entry as the tool reports it.
/// </summary>
public sealed record ArpTableReportRow(
    string IpAddress,
    string MacAddress,
    string Vendor,
    string Type,
    string Interface);
