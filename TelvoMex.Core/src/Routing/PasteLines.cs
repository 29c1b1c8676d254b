namespace TelvoMex.Core.Routing;

/// <summary>
/// One line per row, whatever the pasted text used as line endings.
/// </summary>
/// <remarks>
/// <c>\r\n</c>, a bare <c>\r</c> and a bare <c>\n</c> are each one line ending.
/// </remarks>
internal static class PasteLines
{
    /// <summary>
    /// Converts every <c>\r\n</c> and every bare <c>\r</c> to <c>\n</c>.
    /// </summary>
    public static string Normalize(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // The order matters. Replacing bare '\r' first would turn "a\r\nb" into "a\n\nb", three
        // lines instead of two.
        return text.Replace("\r\n", "\n").Replace('\r', '\n');
    }

    /// <summary>
    /// The lines of <paramref name="text"/> after <see cref="Normalize(string)"/>.
    /// </summary>
    public static string[] Split(string text) => Normalize(text).Split('\n');

    /// <summary>
    /// How many lines a paste carried, <b>counted the same way <see cref="Split(string)"/>
    /// counts them</b>, without normalizing the text first.
    /// </summary>
    public static int Count(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // A "\r\n" pair is stepped over as one line ending.
        var span = text.AsSpan();
        // Starts at 1 to match Split: "" is one line, and "a\n" is two, the second empty.
        int lines = 1;
        while (true)
        {
            int index = span.IndexOfAny('\r', '\n');
            if (index < 0)
            {
                return lines;
            }

            lines++;

            // A '\r' as the last character is one ending, giving an empty final line, as Split
            // does.
            int skip = span[index] == '\r' && index + 1 < span.Length && span[index + 1] == '\n' ? 2 : 1;
            span = span[(index + skip)..];
        }
    }
}
