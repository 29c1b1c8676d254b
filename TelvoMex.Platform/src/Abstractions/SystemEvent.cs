using System;

namespace TelvoMex.Platform.Abstractions;

/// <summary>One OS diagnostic event, already classified and bounded. Reduced to value fields at the
/// platform boundary, so a caller never parses raw OS output — see <see cref="SystemEventWindow"/>.</summary>
public record SystemEvent(
    DateTimeOffset Timestamp,
    SystemEventCategory Category,
    string Source,
    int EventId,
    string Summary);
