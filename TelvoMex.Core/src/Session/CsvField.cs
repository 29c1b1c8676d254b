using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace TelvoMex.Core.Session;

/// <summary>Single RFC 4180 field-quoting rule for every <c>.csv</c> surface: fields needing
/// quotes are wrapped in double-quotes with internal quotes doubled, so embedded
/// commas/quotes/CR/LF round-trip (the target field carries arbitrary user text). The
/// timestamp rule (UTC ISO-8601, millisecond precision) is shared too.</summary>
public static class CsvField
{
    /// <summary>RFC 4180 escaping for one <paramref name="delimiter"/>-separated field.</summary>
    public static string Escape(string? value, char delimiter = ',')
    {
        if (string.IsNullOrEmpty(value))
            return "";

        // Null and empty give "", so a null and an empty value look the same once read back.
        var needsQuoting = value.IndexOf(delimiter) >= 0 ||
                          value.IndexOf('"') >= 0 ||
                          value.IndexOf('\n') >= 0 ||
                          value.IndexOf('\r') >= 0;

        // Example: a"b,c becomes "a""b,c" with quotes around it.
        return needsQuoting ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;
    }

    /// <summary>Quotes <paramref name="fields"/> into one record line using
    /// <paramref name="delimiter"/> — the shared row rule every <c>.csv</c> writer
    /// reaches for, delimiter included (the inverse of <see cref="ReadRecords"/>).</summary>
    public static string Row(IEnumerable<string> fields, char delimiter = ',')
    {
        ArgumentNullException.ThrowIfNull(fields);

        var row = new StringBuilder();
        var first = true;
        foreach (var field in fields)
        {
            // The delimiter goes between fields only; no fields give an empty line.
            if (!first)
                row.Append(delimiter);
            row.Append(Escape(field, delimiter));
            first = false;
        }

        return row.ToString();
    }

    /// <summary>Quotes <paramref name="fields"/> into one comma-separated record line.</summary>
    public static string Row(params string[] fields) => Row(fields, ',');

    /// <summary>Formats <paramref name="instant"/> as UTC ISO-8601 with millisecond precision.</summary>
    public static string UtcTimestamp(DateTimeOffset instant)
        => instant.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);

    /// <summary>Characters a spreadsheet reads as a formula when a cell opens with one
    /// of them — OWASP's CSV-injection set.</summary>
    public static IReadOnlyList<char> FormulaTriggers { get; } = ['=', '+', '-', '@', '\t', '\r'];

    /// <summary>Characters after which <see cref="TextCell"/> treats the text as opening
    /// a new cell.</summary>
    public static IReadOnlyList<char> CellStarters { get; } = [';', '\t', '\r', '\n'];

    private static readonly char[] CellStarterArray = CellStarters.ToArray();

    /// <summary>Prefixes, with <c>'</c>, every cell of <paramref name="value"/> that opens a
    /// formula — OWASP's CSV-injection rule. A cell begins at the start of the value and
    /// after each <see cref="CellStarters"/> character; it opens a formula when, past blanks
    /// and double quotes, its first character is one of <see cref="FormulaTriggers"/> and
    /// its text is not a plain number (<c>-0.5</c> stays a number). Null and empty values
    /// are returned unchanged.</summary>
    public static string? TextCell(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return value;

        // Nothing to escape: no starter anywhere and no formula at the head.
        if (value.IndexOfAny(CellStarterArray) < 0 && !OpensAFormula(value, 0))
            return value;

        var escaped = new StringBuilder(value.Length + 2);
        var copyFrom = 0;
        while (true)
        {
            // Each pass handles one cell: guard it if it opens a formula, then copy up to and
            // including the next starter.
            if (OpensAFormula(value, copyFrom))
                escaped.Append(SpreadsheetGuard);

            var starter = value.IndexOfAny(CellStarterArray, copyFrom);
            if (starter < 0)
            {
                escaped.Append(value, copyFrom, value.Length - copyFrom);
                return escaped.ToString();
            }

            // The starter itself is copied with the cell before it, so the guard lands after the
            // starter, at the head of the next cell.
            escaped.Append(value, copyFrom, starter + 1 - copyFrom);
            copyFrom = starter + 1;
        }
    }

    /// <summary>Whether the cell starting at <paramref name="start"/> opens a formula: past
    /// blanks and double quotes its first character is a trigger, and its text — up to the
    /// next <see cref="CellStarters"/> character, or the whole value when
    /// <paramref name="start"/> is zero — with trailing blanks and quotes trimmed does not
    /// parse as a number.</summary>
    private static bool OpensAFormula(string value, int start)
    {
        var i = start;
        // Blanks and quotes are skipped because a spreadsheet still reads "  =1" or "\"=1" as a
        // formula.
        while (i < value.Length && (value[i] is ' ' or '"'))
            i++;

        if (i >= value.Length || !FormulaTriggers.Contains(value[i]))
            return false;

        int end;
        if (start != 0)
        {
            var nextStarter = value.IndexOfAny(CellStarterArray, i);
            end = nextStarter >= 0 ? nextStarter : value.Length;
        }
        else
        {
            // The first cell is tested against the whole value, so a value like "-0.5;x" is not
            // seen as a number at its head and gets the guard.
            end = value.Length;
        }

        // Trailing blanks and quotes are trimmed so that a quoted number such as "-12" still
        // parses and stays unguarded.
        var formula = value[i..end].TrimEnd(' ', '"');
        // Only a leading sign, a decimal point and an exponent are allowed, so "-1,000" or "+1 2"
        // count as formulas and get the guard.
        return !double.TryParse(formula,
            NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent,
            CultureInfo.InvariantCulture, out _);
    }

    /// <summary>The CSV-injection neutralizer: a leading apostrophe, which spreadsheets
    /// drop when reading the cell value — text is text.</summary>
    private const char SpreadsheetGuard = '\'';

    /// <summary>Yields the <i>records</i> of the CSV in <paramref name="reader"/>. Embedded line
    /// breaks are quoted (RFC 4180), so records end at <c>\r</c>, <c>\n</c> or <c>\r\n</c>
    /// outside quotes only. A missing final newline is tolerated; a lone <c>"</c> opens a
    /// quoted field only as the first character of a field and is an ordinary character
    /// mid-field. A closing quote followed by more text, or a quoted field left open at the
    /// end of input, is reported as <see cref="FormatException"/>.</summary>
    public static IEnumerable<IReadOnlyList<string>> ReadRecords(TextReader reader, char delimiter = ',')
    {
        ArgumentNullException.ThrowIfNull(reader);

        // '\n', '\r' and '"' would corrupt the quote handling silently, so they are
        // rejected up front.
        if (delimiter is '\n' or '\r' or '"')
            throw new ArgumentException("The delimiter cannot be a double quote or a line break.", nameof(delimiter));

        var record = new List<string>();
        var field = new StringBuilder();
        var inQuotes = false;
        var sawCell = false;         // the record holds a cell: a delimiter or a field
        var fieldStarted = false;    // the current field holds a cell (nothing typed yet otherwise)
        var quoteClosed = false;     // the current quoted field has closed — only the next delimiter may follow
        var line = 1;                // 1-based line the walk has reached (for reader diagnostics)
        var quoteOpenedOnLine = 0;   // line of the quoted field's opening quote (for reader diagnostics)

        while (true)
        {
            var next = reader.Read();
            // At end of input an open quote is an error; otherwise any pending record is yielded.
            if (next < 0)
            {
                if (inQuotes)
                    throw new FormatException(
                        $"The quoted field that opens on line {quoteOpenedOnLine} is never closed.");

                // Final record without a trailing newline.
                if (sawCell)
                {
                    record.Add(field.ToString());
                    yield return record;
                }

                yield break;
            }

            var ch = (char)next;

            if (inQuotes)
            {
                if (ch == '"')
                {
                    // A doubled quote is an escaped quote.
                    if (reader.Peek() == '"')
                    {
                        reader.Read();
                        field.Append('"');
                    }
                    else
                    {
                        inQuotes = false;
                        quoteClosed = true;
                    }

                    continue;
                }

                // Within a CRLF pair only the LF counts a line, so line numbers in error messages
                // count each break once.
                if (ch == '\n' || (ch == '\r' && reader.Peek() != '\n'))
                    line++; // embedded line break inside a quoted field (LF, or a lone CR)

                field.Append(ch);
                continue;
            }

            // After a closing quote only a delimiter or a line break may follow; "\"a\"b" fails
            // here instead of quietly joining into one value.
            if (quoteClosed && ch != delimiter && ch != '\r' && ch != '\n')
                throw new FormatException(
                    $"The quoted field that opens on line {quoteOpenedOnLine} " +
                    $"is closed on line {line} and followed by " +
                    "more text; a closing quote must end the field (a double quote inside a quoted field is written twice).");

            quoteClosed = false;

            if (ch == delimiter)
            {
                record.Add(field.ToString());
                field.Clear();
                sawCell = true;
                fieldStarted = false;
                continue;
            }

            if (ch == '\r' || ch == '\n')
            {
                // A CRLF pair counts as one break, so it ends one record and does not leave an
                // empty one behind.
                if (ch == '\r' && reader.Peek() == '\n')
                    reader.Read();

                line++;
                record.Add(field.ToString());
                yield return record;
                record = [];
                field.Clear();
                sawCell = false;
                fieldStarted = false;
                continue;
            }

            // Only a field-opening quote is special; quotes inside the field stay verbatim.
            sawCell = true;
            // A quote opens a quoted field only as the field's first character; a"b keeps its
            // quote as plain text.
            if (ch == '"' && !fieldStarted)
            {
                inQuotes = true;
                quoteOpenedOnLine = line;
                fieldStarted = true;
                continue;
            }

            fieldStarted = true;
            field.Append(ch);
        }
    }

    /// <summary>Parses exactly one logical CSV line into its values — unquotes and
    /// un-doubles. Feeding this writer's output back is the inverse of
    /// <see cref="Escape"/>/<c>Row</c>; a malformed field or text longer than one record
    /// reports as <see cref="FormatException"/>. Empty text yields a single empty
    /// value.</summary>
    public static IReadOnlyList<string> ParseLine(string line, char delimiter = ',')
    {
        ArgumentNullException.ThrowIfNull(line);

        using var reader = new StringReader(line);
        IReadOnlyList<string>? record = null;
        // Every record is drained so that a second one is reported rather than ignored.
        foreach (var candidate in ReadRecords(reader, delimiter))
        {
            if (record is not null)
                throw new FormatException("The text holds more than one record.");
            record = candidate;
        }

        // Empty text yields no records from ReadRecords, hence the single empty value.
        return record ?? [""];
    }
}
