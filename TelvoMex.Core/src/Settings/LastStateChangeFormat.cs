namespace TelvoMex.Core.Settings
{
    /// <summary>
    /// How the time since a state change is displayed.
    /// </summary>
    public enum LastStateChangeFormat
    {
        Timestamp = 0,
        Seconds = 1,
        MinutesSeconds = 2,
        HoursMinutesSeconds = 3,
        DaysHours = 4,

        /// <summary>The absolute change time (the same value as <see cref="Timestamp"/>).</summary>
        ElapsedDateTime = Timestamp
    }
}
