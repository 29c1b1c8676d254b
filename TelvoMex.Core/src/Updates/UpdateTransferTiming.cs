using System.Globalization;

namespace TelvoMex.Core.Updates;

/// <summary>
/// How one download actually behaved, for the log.  The line names
/// where the time went, for example:
/// "42,700,000 bytes in 38.9 s — response headers after 0.1 s, body in
/// 38.8 s (1.1 MB/s); cf-cache-status HIT, age 12 s, cf-ray not sent".
/// It also reports what the CDN said about its answer (cache status,
/// age, ray), or "not sent" when the edge left a value out.
/// </summary>
/// <remarks>
/// <para>
/// <b>The headers instant is the discriminator.</b> Headers arrive
/// before the body is sent, so the time until the header block arrives
/// measures the server, its path and the cache.  The body time measures
/// the transfer itself.
/// </para>
/// </remarks>
internal sealed record UpdateTransferTiming(
    long BytesReceived,
    long? TotalBytes,
    TimeSpan Elapsed,
    TimeSpan? ToHeaders,
    string? CacheStatus,
    TimeSpan? Age,
    string? Ray)
{
    /// <summary>
    /// The shortest body time a rate is computed over.
    /// </summary>
    private static readonly TimeSpan MeasurableBody = TimeSpan.FromMilliseconds(1);

    /// <summary>The one line the log carries.  A body rate is only
    /// printed when it is measurable: a sub-millisecond or empty body
    /// prints no rate.</summary>
    public string Describe()
    {
        // With a declared total the figure reads "42,700,000 of 42,700,000 bytes". Without one the
        // " of" part is left out.
        var measured = TotalBytes is { } total
            ? string.Format(
                CultureInfo.InvariantCulture,
                " of {0:N0}",
                total)
            : string.Empty;

        // Invariant culture keeps comma grouping and a point decimal whatever the machine's
        // locale.
        var throughput = string.Format(
            CultureInfo.InvariantCulture,
            "{0:N0}{1} bytes in {2:0.0} s",
            BytesReceived,
            measured,
            Elapsed.TotalSeconds);

        // Without the headers instant the body time cannot be separated out, so neither a rate nor
        // the CDN fields are printed.
        if (ToHeaders is not { } headers)
        {
            return $"{throughput} — no response headers arrived, so the edge said nothing";
        }

        // Example: 38.9 s elapsed minus 0.1 s to headers leaves 38.8 s of body. Then 42,700,000 /
        // 1,000,000 / 38.8 gives about 1.1 MB/s, in decimal megabytes. The 1 ms floor keeps the
        // division away from a zero or near-zero body time.
        var body = Elapsed - headers;
        var rate = body >= MeasurableBody && BytesReceived > 0
            ? string.Format(
                CultureInfo.InvariantCulture,
                "{0:0.0} MB/s",
                BytesReceived / 1_000_000.0 / body.TotalSeconds)
            : "rate not measurable";
        // Age is rounded to whole seconds, so 12.4 s prints as "12 s".
        var ageText = Age is { } age
            ? string.Format(
                CultureInfo.InvariantCulture,
                "{0:0} s",
                age.TotalSeconds)
            : "not sent";

        return string.Format(
            CultureInfo.InvariantCulture,
            "{0} — response headers after {1:0.0} s, body in {2:0.0} s ({3}); cf-cache-status {4}, age {5}, cf-ray {6}",
            throughput,
            headers.TotalSeconds,
            body.TotalSeconds,
            rate,
            CacheStatus ?? "not sent",
            ageText,
            Ray ?? "not sent");
    }
}
