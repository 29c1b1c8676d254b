using System.Globalization;
using System.IO;
using System.Text;
using TelvoMex.Core.Capture;
using TelvoMex.Core.Session;
using PacketDotNet;

namespace TelvoMex.Core.Discovery;

/// <summary>
/// Turns a filtered Packet History window into the artefacts the export buttons promise:
/// a clipboard transcript, a CSV report, and a pcapng capture.
///
/// The capture writes each frame's <see cref="L2Frame.RawData"/> as an Ethernet packet with
/// the frame's own timestamp, so a capture tool opens exactly the bytes that were decoded.
/// </summary>
public static class L2FrameExports
{
    /// <summary>
    /// The seven columns the clipboard transcript and the CSV report write. The CSV carries a
    /// UTC timestamp column; the transcript carries the displayed time. Only the trailing
    /// <c>Summary</c> column carries device text.
    /// </summary>
    private static IReadOnlyList<Column> ColumnsFor(bool utcTimestamp) =>
    [
        utcTimestamp
            ? new Column("Timestamp (UTC)", f => CsvField.UtcTimestamp(f.Timestamp))
            : new Column("Time", f => f.TimeDisplay),
        new Column("Type", f => f.TypeDisplay),
        new Column("Src MAC", f => f.SourceMac),
        new Column("Dst MAC", f => f.DestMac),
        new Column("VLAN", f => f.VlanDisplay),
        new Column("Length", f => f.Length.ToString(CultureInfo.InvariantCulture)),
        new Column("Summary", f => f.Summary, DeviceText: true)
    ];

    /// <summary>
    /// A button's operator-facing name — every refusal this class raises names the one that
    /// was wrong, so the message reads "Export CSV has nothing to write" and "Export PCAP
    /// cannot encode row 1 of 1" rather than naming an enum.
    /// </summary>
    public static string DisplayName(L2ExportAffordance affordance) => affordance switch
    {
        L2ExportAffordance.Copy => "Copy",
        L2ExportAffordance.ExportCsv => "Export CSV",
        L2ExportAffordance.ExportPcap => "Export PCAP",
        _ => throw new ArgumentOutOfRangeException(nameof(affordance))
    };

    /// <summary>Tab-separated lines, for the clipboard — pastes straight into a terminal note or a spreadsheet.</summary>
    public static string BuildClipboardText(L2FrameProjection projection)
    {
        // Reject an empty projection before any text is built, so Copy never hands the clipboard a
        // heading line with no rows under it.
        ArgumentNullException.ThrowIfNull(projection);
        Refuse(projection, L2ExportAffordance.Copy);

        // The transcript shows the displayed time, not the UTC column the CSV writes, so a paste
        // matches what the window shows.
        var columns = ColumnsFor(utcTimestamp: false);
        var sb = new StringBuilder();
        // The heading line comes first and uses the same column list as every row, so the tab
        // positions line up under the headings.
        sb.AppendLine(string.Join('\t', columns.Select(c => c.Heading)));
        foreach (var f in projection.Rows)
        {
            // Values are joined as they stand, with no quoting; one line per frame, in projection
            // order.
            sb.AppendLine(string.Join('\t', columns.Select(c => c.Value(f))));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Write the projection as CSV, with the Timestamp column in UTC
    /// (<see cref="CsvField.UtcTimestamp"/>).
    ///
    /// Device-supplied text (the decoded Summary) is escaped through
    /// <see cref="CsvField.TextCell"/>, since it can carry a comma or a newline.
    /// </summary>
    public static void WriteCsv(TextWriter writer, L2FrameProjection projection)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(projection);
        // Checked here as well as in WriteCsvFile, so a caller handing in its own writer gets the
        // same refusal.
        Refuse(projection, L2ExportAffordance.ExportCsv);

        var columns = ColumnsFor(utcTimestamp: true);

        // The headings go through CsvField.Row with the same ',' separator as the rows below them.
        writer.WriteLine(CsvField.Row(columns.Select(c => c.Heading), ','));
        foreach (var f in projection.Rows)
        {
            // Only the Summary column is escaped with TextCell. The other six columns are built
            // from timestamps, frame types, MACs, VLANs and invariant-culture lengths, and are
            // written unescaped.
            writer.WriteLine(CsvField.Row(
                columns.Select(c => c.DeviceText ? CsvField.TextCell(c.Value(f)) : c.Value(f)),
                ','));
        }
    }

    /// <summary>
    /// Write the projection's captured bytes as a pcapng stream.
    ///
    /// Every row must carry bytes — a row without bytes refuses the whole export rather than
    /// writing fewer packets than the projection reports. Returns the number of bytes written.
    /// </summary>
    public static long WritePcapng(Stream stream, L2FrameProjection projection)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(projection);
        Refuse(projection, L2ExportAffordance.ExportPcap);

        // Check every row before the writer is created. A row with no bytes then throws before any
        // pcapng header reaches the stream, instead of leaving a truncated capture behind.
        for (var i = 0; i < projection.Rows.Count; i++)
        {
            if (projection.Rows[i].RawData.Length == 0)
            {
                // The row number is 1-based. For example, the third of five rows reads "row 3 of
                // 5".
                throw new ArgumentException(
                    $"{DisplayName(L2ExportAffordance.ExportPcap)} cannot encode row {i + 1} of " +
                    $"{projection.Rows.Count} — the frame carries no captured bytes, and writing the " +
                    $"rest would produce fewer packets than {projection.Describe("frame")} reports.",
                    nameof(projection));
            }
        }

        // The writer is disposed when the method leaves. BytesWritten is read just before that
        // happens.
        using var writer = new PcapngWriter(stream, LinkLayers.Ethernet);
        foreach (var frame in projection.Rows)
        {
            // Each packet keeps its own capture timestamp, not the export time, so the capture
            // keeps the original spacing between frames.
            writer.WritePacket(frame.RawData.AsSpan(), frame.Timestamp);
        }
        return writer.BytesWritten;
    }

    /// <summary>
    /// <see cref="WritePcapng(Stream, L2FrameProjection)"/> into an owner-only file
    /// (<see cref="SecureFileHelper.WriteReplacingOwnerOnly{TResult}"/>): a capture holds
    /// raw MACs and traffic off the wire. Throws on failure.
    /// </summary>
    public static long WritePcapngFile(string path, L2FrameProjection projection)
    {
        // A null or whitespace path is rejected before SecureFileHelper is called. The
        // empty-projection refusal runs later, inside WritePcapng.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(projection);
        return SecureFileHelper.WriteReplacingOwnerOnly(path, stream => WritePcapng(stream, projection));
    }

    /// <summary>
    /// <see cref="WriteCsv"/> into an owner-only file
    /// (<see cref="SecureFileHelper.WriteReplacingOwnerOnly{TResult}"/>) — the CSV names
    /// devices and addresses, same as <see cref="WritePcapngFile"/>. Throws on failure.
    /// </summary>
    public static void WriteCsvFile(string path, L2FrameProjection projection)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(projection);
        // Refuse before SecureFileHelper is called, so an empty projection never reaches the file
        // helper and the existing file is not replaced.
        Refuse(projection, L2ExportAffordance.ExportCsv);

        SecureFileHelper.WriteReplacingOwnerOnly(path, stream =>
        {
            // Disposing the StreamWriter flushes its buffered text into the stream before the
            // callback returns.
            using var writer = new StreamWriter(stream);
            WriteCsv(writer, projection);
        });
    }

    /// <summary>
    /// <see cref="WritePcapng(Stream, L2FrameProjection)"/> into a dated, never-replaced file
    /// (<see cref="SecureFileHelper.WriteNewOwnerOnly{TResult}"/>). This writes bytes the
    /// decoder already holds; no capture is started.
    ///
    /// The caller owns the timestamp. Returns the path written and the number of bytes written.
    /// </summary>
    public static (string Path, long BytesWritten) WritePcapngToNewFile(
        string directory, string stem, DateTime stamp, L2FrameProjection projection)
    {
        ArgumentNullException.ThrowIfNull(projection);
        // The empty check runs before a new dated file is created. WritePcapng repeats it inside
        // the callback.
        Refuse(projection, L2ExportAffordance.ExportPcap);

        // The caller supplies the stamp, so the same directory, stem and stamp always give the
        // same requested name.
        return SecureFileHelper.WriteNewOwnerOnly(
            directory, stem, stamp, ".pcapng", stream => WritePcapng(stream, projection));
    }

    /// <summary>
    /// The guard every writer here applies: an empty projection has nothing to export, and
    /// the refusal names the affordance that was used.
    /// </summary>
    private static void Refuse(L2FrameProjection projection, L2ExportAffordance affordance)
    {
        // Every export path goes through this check, and its message names the button the operator
        // actually pressed.
        if (projection.IsEmpty)
        {
            throw new ArgumentException(
                $"{DisplayName(affordance)} has nothing to write — {projection.Describe("frame")}.",
                nameof(projection));
        }
    }

    /// <summary>
    /// One exported column — the heading, the text it writes for a frame, and whether that
    /// text is device-supplied. <see cref="WriteCsv"/> escapes only device text.
    /// </summary>
    private sealed record Column(string Heading, Func<L2Frame, string> Value, bool DeviceText = false);
}
