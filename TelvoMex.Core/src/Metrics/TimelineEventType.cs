namespace TelvoMex.Core.Metrics;

/// <summary>
/// Coarse classification of a <see cref="TimelineEvent"/>, which picks the marker's glyph and
/// color on the timeline strip.
/// </summary>
public enum TimelineEventType
{
    /// <summary>
    /// The active route changed: a stable path faded and another took its place. These events
    /// mark where one route's samples end and the next one's begin.
    /// </summary>
    PathChanged = 0,
}
