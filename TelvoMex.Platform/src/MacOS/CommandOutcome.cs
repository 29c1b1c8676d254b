namespace TelvoMex.Platform.MacOS;

/// <summary>
/// What happened when a system administration tool was run, so an abstraction's
/// outcome matches what the system actually did.
///
/// On hosts where the tool is absent or not runnable the process never starts;
/// that is reported rather than raised.
/// </summary>
internal readonly record struct CommandOutcome(
    bool Started,
    int ExitCode,
    string StdOut,
    string StdErr,
    TimeSpan? TimedOutAfter = null)
{
    /// <summary>The tool could not be started at all.</summary>
    public static CommandOutcome NotStarted => new(Started: false, -1, "", "");

    /// <summary>The tool ran and reported a result.</summary>
    public static CommandOutcome Ran(int exitCode, string stdOut, string stdErr)
        => new(Started: true, exitCode, stdOut, stdErr);

    /// <summary>The tool was still running when the allotted time ran out and was killed.</summary>
    public static CommandOutcome TimedOut(TimeSpan after)
        => new(Started: true, -1, "", "", after);

    /// <summary>
    /// True only when the tool ran, was not killed, and finished cleanly. Zero is the
    /// tool's own success answer here; any stricter success criteria belong at the caller.
    /// </summary>
    public bool Succeeded => Started && TimedOutAfter == null && ExitCode == 0;

    /// <summary>One line saying why a command the caller needs to succeed did not.</summary>
    public string DescribeFailure(string command)
    {
        // Checked first because NotStarted also carries ExitCode -1, which would otherwise read as
        // the tool exiting with -1.
        if (!Started)
            return $"'{command}' could not be started — the tool is not installed or not on the path";

        // Checked before the exit code because a killed run also stores -1; the value is rounded
        // to whole seconds, so 0.4 s prints "0 s".
        if (TimedOutAfter is { } after)
            return $"'{command}' did not finish within {after.TotalSeconds:0} s";

        // Standard output is used only when standard error has no non-blank line.
        var detail = FirstLine(StdErr) ?? FirstLine(StdOut);
        return detail == null
            ? $"'{command}' exited {ExitCode}"
            : $"'{command}' exited {ExitCode}: {detail}";
    }

    private static string? FirstLine(string text)
    {
        // Trim also drops the '\r' of CRLF endings; blank or whitespace-only text gives null.
        foreach (var line in text.Split('\n'))
        {
            var trimmed = line.Trim();
            if (trimmed.Length > 0) return trimmed;
        }
        return null;
    }
}
