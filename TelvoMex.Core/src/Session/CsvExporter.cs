using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace TelvoMex.Core.Session;

/// <summary>
/// Exports persisted probe results as CSV — the open, tool-neutral format
/// (RFC 4180 per <see cref="CsvField"/>) that spreadsheets, notebooks and
/// scripts ingest directly.
/// </summary>
/// <remarks>
/// Timestamps are UTC ISO-8601 with millisecond precision; RTT is omitted
/// (empty field) when the probe timed out.
/// </remarks>
public class CsvExporter
{
    /// <summary>Column delimiter — a comma by default (not the locale list separator), so the
    /// output is the same everywhere; every quoting/CRLF rule is RFC driven regardless.</summary>
    public char Delimiter { get; set; } = ',';

    private readonly ILogger<CsvExporter> _logger;

    /// <summary>Creates a new exporter.</summary>
    public CsvExporter(ILogger<CsvExporter>? logger = null)
    {
        _logger = logger ?? NullLogger<CsvExporter>.Instance;
    }

    /// <summary>Writes the column header followed by one row per record; when
    /// <paramref name="target"/> is given it leads every row as an extra column
    /// (target, timestamp, ttl, responder_ip, rtt_ms, icmp_type, icmp_code, is_timeout).</summary>
    public void Export(TextWriter writer, IReadOnlyList<ProbeRecordData> records, string? target = null)
    {
        _logger.LogInformation("CSV export starting: {RecordCount} records, target={Target}, delimiter='{Delimiter}'",
            records.Count, target ?? "(all)", Delimiter);

        // The header must match the row shape below: the target column is present in both or in
        // neither.
        if (target != null)
            WriteRow(writer, "target", "timestamp", "ttl", "responder_ip", "rtt_ms", "icmp_type", "icmp_code", "is_timeout");
        else
            WriteRow(writer, "timestamp", "ttl", "responder_ip", "rtt_ms", "icmp_type", "icmp_code", "is_timeout");

        foreach (var record in records)
        {
            // A timeout is known by a null RTT only; the ICMP fields stay as recorded.
            var isTimeout = record.RttMs == null ? "true" : "false";
            // F2 with the invariant culture writes 12.5 as "12.50" with a point in every locale,
            // so the value never clashes with a comma delimiter.
            var rttString = record.RttMs?.ToString("F2", CultureInfo.InvariantCulture) ?? "";
            var icmpTypeString = record.IcmpType?.ToString(CultureInfo.InvariantCulture) ?? "";
            var icmpCodeString = record.IcmpCode?.ToString(CultureInfo.InvariantCulture) ?? "";
            var responderIp = record.ResponderIp ?? "";
            var timestampString = CsvField.UtcTimestamp(record.Timestamp);
            var ttlString = record.Ttl.ToString(CultureInfo.InvariantCulture);

            // The target is the same text in every row; Row quotes it when it holds the delimiter,
            // a quote or a line break.
            if (target != null)
                WriteRow(writer, target, timestampString, ttlString, responderIp,
                    rttString, icmpTypeString, icmpCodeString, isTimeout);
            else
                WriteRow(writer, timestampString, ttlString, responderIp,
                    rttString, icmpTypeString, icmpCodeString, isTimeout);
        }

        _logger.LogInformation("CSV export complete: {RowCount} rows written", records.Count);
    }

    private void WriteRow(TextWriter writer, params string[] fields)
        => writer.WriteLine(CsvField.Row(fields, Delimiter));

    internal string EscapeField(string value) => CsvField.Escape(value, Delimiter);
}
