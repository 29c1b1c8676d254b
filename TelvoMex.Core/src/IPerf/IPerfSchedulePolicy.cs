/*
 * Turns a count and unit into a schedule interval that must fall between 10 seconds and 30 days,
 * parses unit names and builds readable descriptions; the scheduler checks the same bounds when
 * starting.
 */
namespace TelvoMex.Core.IPerf;

public enum IPerfScheduleUnit
{
    Seconds,
    Minutes,
    Hours,
    Days
}

public static class IPerfSchedulePolicy
{
    public const int MinIntervalSeconds = 10;
    public const int MaxIntervalDays = 30;
    public static TimeSpan MinInterval => TimeSpan.FromSeconds(MinIntervalSeconds);
    public static TimeSpan MaxInterval => TimeSpan.FromDays(MaxIntervalDays);

    public static bool TryCreateInterval(int value, IPerfScheduleUnit unit, out TimeSpan interval, out string? error)
    {
        interval = default;
        long ticksPerUnit = unit switch
        {
            IPerfScheduleUnit.Seconds => TimeSpan.TicksPerSecond,
            IPerfScheduleUnit.Minutes => TimeSpan.TicksPerMinute,
            IPerfScheduleUnit.Hours => TimeSpan.TicksPerHour,
            IPerfScheduleUnit.Days => TimeSpan.TicksPerDay,
            _ => 0
        };
        // Rejects non-positive counts, unknown units, and counts whose tick product would overflow
        // a long, before any multiplication happens.
        if (value <= 0 || ticksPerUnit == 0 || value > long.MaxValue / ticksPerUnit)
        {
            error = RangeError();
            return false;
        }

        var parsed = TimeSpan.FromTicks(value * ticksPerUnit);
        // For example 5 Seconds gives 5 s, below the minimum, and 31 Days exceeds the maximum;
        // both return the same range message.
        if (parsed < MinInterval || parsed > MaxInterval)
        {
            error = RangeError();
            return false;
        }

        interval = parsed;
        error = null;
        return true;
    }

    /// <summary>
    /// Enum.TryParse also accepts numeric text such as "9", which yields an undefined value, so
    /// IsDefined filters those out.
    /// </summary>
    public static bool TryParseUnit(string text, out IPerfScheduleUnit unit)
        => Enum.TryParse(text, ignoreCase: true, out unit) && Enum.IsDefined(unit);

    public static string Describe(int value, IPerfScheduleUnit unit)
    {
        string noun = unit switch { IPerfScheduleUnit.Seconds => "second", IPerfScheduleUnit.Minutes => "minute", IPerfScheduleUnit.Hours => "hour", IPerfScheduleUnit.Days => "day", _ => "interval" };
        return value == 1 ? $"every {noun}" : $"every {value} {noun}s";
    }

    internal static string RangeError() => $"Interval must be between {MinIntervalSeconds} seconds and {MaxIntervalDays} days.";
}
