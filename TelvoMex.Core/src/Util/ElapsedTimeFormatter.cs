namespace TelvoMex.Core.Util;

using System;
using TelvoMex.Core.Settings;

/// <summary>
/// Presentation helper for the hop table "Last State Change" cell —
/// converts the UTC timestamp of a hop's last up/down transition into a display
/// string in the user-configured <see cref="LastStateChangeFormat"/>.
/// </summary>
public static class ElapsedTimeFormatter
{
    /// <summary>Em-dash placeholder shown when a hop has never toggled state.</summary>
    public const string Placeholder = "—";

    /// <summary>
    /// Formats <paramref name="lastChange"/> for display. Returns <see cref="Placeholder"/>
    /// when <paramref name="lastChange"/> is null (hop has never flapped). When
    /// <paramref name="isUp"/> has a definite value, prefixes the cell with ↑ (true) or
    /// ↓ (false) so the operator can distinguish up vs down at a glance. Pass null to omit
    /// the prefix.
    /// </summary>
    public static string Format(
        DateTimeOffset? lastChange,
        DateTimeOffset now,
        LastStateChangeFormat format,
        bool? isUp)
    {
        if (!lastChange.HasValue)
        {
            return Placeholder;
        }

        var prefix = isUp switch
        {
            true => "↑ ",
            false => "↓ ",
            null => string.Empty,
        };

        if (format == LastStateChangeFormat.ElapsedDateTime)
        {
            // The absolute format ignores now and shows the change time in the machine's local
            // zone, so it carries no elapsed value to clamp.
            return prefix + lastChange.Value.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss");
        }

        var elapsed = now - lastChange.Value;
        // A change stamped slightly ahead of now, from clock skew, would otherwise render as a
        // negative count; it shows as zero instead.
        if (elapsed < TimeSpan.Zero)
        {
            elapsed = TimeSpan.Zero;
        }

        // Whole units are truncated, not rounded: 3725 seconds renders as "3725s", "62:05" or
        // "1:02:05". The leading field is unbounded, so 100 hours shows as "100:00:00".
        var body = format switch
        {
            LastStateChangeFormat.Seconds => $"{(long)elapsed.TotalSeconds}s",
            LastStateChangeFormat.MinutesSeconds => $"{(long)elapsed.TotalMinutes}:{elapsed.Seconds:D2}",
            LastStateChangeFormat.HoursMinutesSeconds => $"{(long)elapsed.TotalHours}:{elapsed.Minutes:D2}:{elapsed.Seconds:D2}",
            _ => Placeholder,
        };

        return prefix + body;
    }
}
