using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace TelvoMex.Core.GeoIp;

/// <summary>
/// The offline geolocation snapshot shipped in the assembly as a GZip-compressed TSV resource:
/// lines of <c>start_ip &lt;TAB&gt; end_ip &lt;TAB&gt; country[ &lt;TAB&gt; state[ &lt;TAB&gt; city]]</c>,
/// inclusive ranges of one address family. Blank lines and <c>#</c> comments are skipped, and so
/// is any malformed row, so one bad line never sinks the others.
/// </summary>
public sealed class GeoIpEmbeddedReader
{
    internal const string EmbeddedResourceName = "TelvoMex.Core.Resources.geoip-snapshot.tsv.gz";

    /// <summary>IPv4 ranges sorted by start; IPv4 addresses are held in the low 32 bits.</summary>
    private readonly GeoIpRange[] _v4;

    /// <summary>IPv6 ranges sorted by start.</summary>
    private readonly GeoIpRange[] _v6;

    private GeoIpEmbeddedReader(GeoIpRange[] v4, GeoIpRange[] v6)
    {
        _v4 = v4;
        _v6 = v6;
    }

    /// <summary>The number of ranges loaded, both families together.</summary>
    public int Count => _v4.Length + _v6.Length;

    /// <summary>
    /// Loads the snapshot embedded in this assembly; <see langword="null"/> when the resource
    /// is absent or unreadable, which leaves the caller without an offline backstop.
    /// </summary>
    public static GeoIpEmbeddedReader? LoadEmbedded(ILogger logger)
    {
        try
        {
            using var resourceStream = typeof(GeoIpEmbeddedReader).Assembly
                .GetManifestResourceStream(EmbeddedResourceName);
            if (resourceStream is null)
            {
                logger.LogWarning(
                    "GeoIP: embedded resource '{Name}' missing; offline geolocation unavailable",
                    EmbeddedResourceName);
                return null;
            }

            using var gzip = new GZipStream(resourceStream, CompressionMode.Decompress);
            using var reader = new StreamReader(gzip, System.Text.Encoding.UTF8);
            var snapshot = ParseFromTsv(reader);
            logger.LogInformation("GeoIP: loaded embedded snapshot ({Count} ranges)", snapshot.Count);
            return snapshot;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "GeoIP: failed to load embedded snapshot — offline geolocation unavailable");
            return null;
        }
    }

    /// <summary>Parses the snapshot TSV described on the class.</summary>
    public static GeoIpEmbeddedReader ParseFromTsv(TextReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);

        var v4 = new List<GeoIpRange>();
        var v6 = new List<GeoIpRange>();
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith('#')) continue;

            var fields = line.Split('\t');
            if (fields.Length < 3
                || !IPAddress.TryParse(fields[0].Trim(), out var start)
                || !IPAddress.TryParse(fields[1].Trim(), out var end)
                || start.AddressFamily != end.AddressFamily)
            {
                continue;
            }

            var location = new GeoIpEmbeddedLocation(
                Country: fields[2].Trim(),
                State: fields.Length > 3 ? fields[3].Trim() : "",
                City: fields.Length > 4 ? fields[4].Trim() : "");
            if (!location.HasAny) continue;

            var first = ToNumber(start);
            var last = ToNumber(end);
            if (first > last) continue;

            (start.AddressFamily == AddressFamily.InterNetwork ? v4 : v6)
                .Add(new GeoIpRange(first, last, location));
        }

        v4.Sort((a, b) => a.Start.CompareTo(b.Start));
        v6.Sort((a, b) => a.Start.CompareTo(b.Start));
        return new GeoIpEmbeddedReader(v4.ToArray(), v6.ToArray());
    }

    /// <summary>
    /// Finds the range holding <paramref name="ip"/>. An IPv4-mapped IPv6 address is looked up
    /// as the IPv4 address it carries.
    /// </summary>
    public bool TryLookup(IPAddress ip, out GeoIpEmbeddedLocation? location)
    {
        ArgumentNullException.ThrowIfNull(ip);
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();

        var ranges = ip.AddressFamily == AddressFamily.InterNetwork ? _v4 : _v6;
        var value = ToNumber(ip);

        // The last range starting at or below the address is the only candidate when ranges do
        // not overlap; its end still has to reach the address.
        int low = 0, high = ranges.Length - 1, index = -1;
        while (low <= high)
        {
            int mid = low + ((high - low) / 2);
            if (ranges[mid].Start <= value)
            {
                index = mid;
                low = mid + 1;
            }
            else
            {
                high = mid - 1;
            }
        }

        if (index >= 0 && ranges[index].End >= value)
        {
            location = ranges[index].Location;
            return true;
        }

        location = null;
        return false;
    }

    private static UInt128 ToNumber(IPAddress ip)
    {
        UInt128 value = 0;
        foreach (var b in ip.GetAddressBytes())
        {
            value = (value << 8) | b;
        }
        return value;
    }

    private readonly record struct GeoIpRange(UInt128 Start, UInt128 End, GeoIpEmbeddedLocation Location);
}
