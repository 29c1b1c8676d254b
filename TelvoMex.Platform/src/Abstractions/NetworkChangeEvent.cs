/*
 * One timestamped network change, tagged with a category and a description.
 */
namespace TelvoMex.Platform.Abstractions;

public record NetworkChangeEvent(
    DateTimeOffset Timestamp,
    string Category,
    string Description);
