namespace TelvoMex.Platform.Abstractions;

/// <summary>
/// Represents a route entry from the system routing table.
/// </summary>
public record RouteEntry(
    string Destination,
    string Mask,
    string Gateway,
    string InterfaceName,
    int Metric
);
