using System.Text.RegularExpressions;

namespace TelvoMex.Core.Tools;

/// <summary>
/// Prompt detection and accumulation shared by the <c>ciscodump</c> protocol sessions
/// (DEC-071). The same rules the integration path learned against real Cisco switches:
/// the CLI pauses on <c>--More--</c> at roughly 24 lines in some IOS builds and never in
/// others, so absence of <c>--More--</c> proves nothing and output is ended by the
/// prompt, not by a fixed sleep.
/// </summary>
internal sealed class CiscoPromptReader
{
    /// <summary>
    /// Matches only prompts the CLI composes from its own identifier:
    /// <c>Switch#</c>, <c>Switch(config)#</c>, <c>Switch(config-if)#</c>. This is what
    /// keeps banner lines and the command echo from being mistaken for a prompt —
    /// "after a blank line", which the sketch assumed, is not the case: Cisco pipes the
    /// <c>Building ...</c> banner and <c>Current configuration : N bytes</c> straight
    /// after a prompt-ended command line.
    /// </summary>
    private static readonly Regex GenericPromptLine = new(
        @"^[^\s#>]{1,64}[#>]\s*$",
        RegexOptions.Compiled);

    /// <summary>Trailing execution-mode suffix in a prompt, e.g. <c>(config-if)</c>.</summary>
    private static readonly Regex ModeSuffix = new(
        @"\([\w-]+\)$",
        RegexOptions.Compiled);

    /// <summary>
    /// The pause while the shell has nothing to read; it bounds how late a prompt is noticed after
    /// it arrives.
    /// </summary>
    private static readonly TimeSpan PollDelay = TimeSpan.FromMilliseconds(50);

    /// <summary>
    /// The matcher the accumulation loops test against: the generic form until a reply
    /// has been learned, then a configuration pinned to the learned hostname (DEC-071) —
    /// so banner lines in the middle of a reply cannot end it early, and a piece of output
    /// ending with <c>Switch(config)#</c> mid-hexdump is still recognised as the prompt the
    /// unconfigure phase waits for.
    /// </summary>
    private Regex _promptLine = GenericPromptLine;

    /// <summary>
    /// The prompt the switch last composed itself, as learned from a reply's last line, and
    /// <c>null</c> until one has been learned. The session screen shows this so the cleanup
    /// the orchestrator sends afterwards — exploratory <c>macro session</c>, listening and
    /// training port range, exit <c>tf</c> mode — has a visible explanation even when the
    /// <c>ciscodump</c> userOperation has already ended the <c>tf</c> session with no
    /// closing reply (DEC-067 §3).
    /// </summary>
    public string? LearnedPrompt { get; private set; }

    /// <summary>
    /// The switch hostname learned from a reply ending, the identifier the hardware
    /// specifications pick their column keys from — <c>null</c> until one has been learned
    /// (DEC-084). Learned from the normal switch lines TelvoMex already reads through this
    /// reader (DEC-019); nothing alarming is treated specially here.
    /// </summary>
    public string? Hostname { get; private set; }

    /// <summary>
    /// The last line of <paramref name="text"/> that holds anything but whitespace, with
    /// its trailing carriage return removed, or <c>null</c> when there is none.
    /// </summary>
    public static string? LastNonBlankLine(string? text)
    {
        if (string.IsNullOrEmpty(text)) return null;

        // Splitting on \n and trimming each \r handles both CRLF and bare LF. A trailing newline
        // only adds empty entries, which are skipped.
        var lines = text.Split('\n');
        for (var i = lines.Length - 1; i >= 0; i--)
        {
            var line = lines[i].TrimEnd('\r');
            if (line.Trim().Length > 0) return line;
        }

        return null;
    }

    /// <summary>
    /// Learn the prompt and hostname from a reply if it ends at a switch prompt: the last
    /// line, trimmed, is promoted to the learned prompt and the execution-mode suffix
    /// stripped for the hostname. A reply with no recognisable prompt line teaches nothing.
    /// </summary>
    public bool Learn(string reply)
    {
        var line = LastNonBlankLine(reply)?.Trim();
        // This always tests the generic form, not the pinned one, so a prompt under a different
        // hostname can still be learned afresh.
        if (line is null || !GenericPromptLine.IsMatch(line)) return false;

        // The trimmed line matched the generic form, so it ends in # or >. Dropping that character
        // and the mode suffix turns Switch(config-if)# into Switch, while (config)# leaves
        // nothing.
        var host = ModeSuffix.Replace(line[..^1], string.Empty);
        if (host.Length == 0) return false; // a bare "#"/">", not a prompt to learn from

        Hostname = host;
        LearnedPrompt = line;
        // Regex.Escape makes hostname characters such as a dot literal. Any mode suffix and either
        // # or > are still accepted. Each successful learn builds a new compiled regex.
        _promptLine = new Regex(
            "^" + Regex.Escape(host) + @"(\([\w-]+\))?[#>]\s*$",
            RegexOptions.Compiled);
        return true;
    }

    /// <summary>
    /// True when <paramref name="line"/> is a prompt the CLI composed itself — the same
    /// matcher the accumulation loops end on, exposed for the orchestrator's deterministic
    /// tests (the run's configuration phase ends on <c>MONITOR_TEST</c>, a plain name the
    /// generic form cannot tell from an item in a list).
    /// </summary>
    public bool IsPromptLine(string line) => _promptLine.IsMatch(line.TrimEnd('\r'));

    /// <summary>True when <paramref name="text"/> ends at a switch prompt.</summary>
    public bool EndsAtPrompt(string text)
    {
        // Only the text after the last newline is tested, so output ending in a newline never
        // counts as ending at a prompt; the prompt must be the unterminated tail.
        var newline = text.LastIndexOf('\n');
        return IsPromptLine(newline < 0 ? text : text[(newline + 1)..]);
    }

    /// <summary>
    /// Drain the transport until a prompt reply has been fully read back. Trailing
    /// carriage returns are expected around command echoes and prompts, so the terminator
    /// matcher tolerates them. The wait is bounded by <paramref name="timeoutMs"/>; when
    /// that lapses first, the text accumulated so far is returned, so a reply the switch
    /// never finished is visible in a diagnostic as itself rather than as a transport
    /// fault — callers that require a terminator check for it and fail on absence.
    /// </summary>
    public async Task<string> ReadUntilPromptAsync(
        ICiscoShell shell,
        int timeoutMs,
        CancellationToken ct,
        bool expectPassword = false)
    {
        var sb = new System.Text.StringBuilder();
        var deadline = DateTimeOffset.UtcNow + TimeSpan.FromMilliseconds(timeoutMs);

        // Cancellation and the deadline both end the loop quietly. The partial text is returned
        // and no OperationCanceledException escapes.
        while (DateTimeOffset.UtcNow < deadline && !ct.IsCancellationRequested)
        {
            bool available;
            try { available = shell.DataAvailable; }
            catch (Exception ex) when (IsTransportGone(ex))
            {
                // The transport was torn down while the wait was parked (most often by the
                // cancellation token's sibling: Session.Close registered it stopping the
                // shell) — the reply is whatever arrived before that. Letting the
                // ObjectDisposedException out instead would turn a routine disconnect into
                // an unobserved task fault.
                break;
            }

            if (!available)
            {
                try { await Task.Delay(PollDelay, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
                continue;
            }

            string chunk;
            try { chunk = shell.Read(); }
            catch (Exception ex) when (IsTransportGone(ex)) { break; }

            sb.Append(chunk);

            var text = sb.ToString();
            // Password: is matched case-sensitively anywhere in the accumulated text, not only on
            // the last line.
            if (EndsAtPrompt(text) || (expectPassword && text.Contains("Password:", StringComparison.Ordinal)))
            {
                break;
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Read line-by-line from the shell, invoking <paramref name="onLine"/> per line,
    /// until the switch prompt appears, the optional abort condition trips, the idle
    /// timeout elapses, cancellation is requested, or the budget is exhausted.
    /// Returns a status code (<see cref="ReadLinesOutcome"/>) the caller can interpret.
    /// </summary>
    public async Task<ReadLinesOutcome> ReadLinesAsync(
        ICiscoShell shell,
        Action<string> onLine,
        TimeSpan idleTimeout,
        TimeSpan budget,
        CancellationToken ct,
        Func<bool>? abort = null)
    {
        // Carries only a partial trailing line across wake-ups: complete lines are handed
        // to onLine and discarded, so this buffer stays bounded — it grows only while a
        // single pending line is being accumulated.
        var pending = new System.Text.StringBuilder();
        var deadline = DateTimeOffset.UtcNow + budget;
        // Idle time starts at the call, so a switch that sends nothing still ends with IdleTimeout
        // rather than using up the whole budget.
        var lastData = DateTimeOffset.UtcNow;

        while (true)
        {
            // The checks run in this order, so a cancelled read reports Cancelled even when the
            // budget has also run out.
            if (ct.IsCancellationRequested) return ReadLinesOutcome.Cancelled;
            if (abort?.Invoke() == true) return ReadLinesOutcome.Aborted;
            var now = DateTimeOffset.UtcNow;
            if (now >= deadline) return ReadLinesOutcome.BudgetExpired;
            if (now - lastData >= idleTimeout) return ReadLinesOutcome.IdleTimeout;

            bool available;
            try { available = shell.DataAvailable; }
            catch (Exception ex) when (IsTransportGone(ex)) { return ReadLinesOutcome.TransportGone; }

            if (!available)
            {
                try { await Task.Delay(PollDelay, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { return ReadLinesOutcome.Cancelled; }
                continue;
            }

            string chunk;
            try { chunk = shell.Read(); }
            catch (Exception ex) when (IsTransportGone(ex)) { return ReadLinesOutcome.TransportGone; }

            // An empty read leaves lastData unchanged, so it cannot hold off the idle timeout.
            if (chunk.Length == 0)
            {
                try { await Task.Delay(PollDelay, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { return ReadLinesOutcome.Cancelled; }
                continue;
            }

            lastData = DateTimeOffset.UtcNow;
            pending.Append(chunk);

            // Cisco terminates lines with CRLF. Strip the trailing CR from each complete
            // line before handing it on.
            var text = pending.ToString();
            var start = 0;
            int i;
            // Each complete line reaches onLine with its CR stripped. A prompt followed by a
            // newline is therefore delivered as an ordinary line and is not detected.
            while ((i = text.IndexOf('\n', start)) >= 0)
            {
                onLine(text.Substring(start, i - start).TrimEnd('\r'));
                start = i + 1;
            }

            var remainder = text.Substring(start);
            pending.Clear().Append(remainder);

            // Only the unterminated tail is tested, with the pinned matcher once a hostname is
            // learned. The prompt itself is never passed to onLine.
            if (remainder.Length > 0 && IsPromptLine(remainder))
            {
                break;
            }
        }

        // This is reached only through the prompt break; every other exit returns from inside the
        // loop.
        return ReadLinesOutcome.PromptSeen;
    }

    /// <summary>
    /// The read loops' transport veto (DEC-071): a switch that dies mid-reply (power
    /// loss, pulled cable) surfaces from <c>DataAvailable</c>/<c>Read()</c> as .NET I/O or
    /// connection faults rather than a clean EOF. Classified at the producer, never by
    /// matching message text.
    /// </summary>
    internal static bool IsTransportGone(Exception ex)
        => ex is ObjectDisposedException or IOException or System.Net.Sockets.SocketException
            or Renci.SshNet.Common.SshConnectionException;
}

/// <summary>
/// A failure to start from something that said something the generic SSH/2 protocol did
/// not say at all — TCP/22 closed or reset, or the version exchange ended before a
/// <c>SSH-</c> line arrived (an ICMP rejection arrives this way). Transport recovery must
/// never start on such strength (<c>AUTHORITATIVE_PROTOCOL.md</c> §"Recovery decision
/// authority"): this is what lands on the shared <c>TcpPortClosed</c> verdict. A negotiated
/// <c>SSH-2.0</c> line that then fails in key exchange or authentication is deliberately
/// NOT this type — by then the server spoke the protocol.
/// </summary>
internal sealed class CiscoSshServerNotReachedException : Exception
{
    public CiscoSshServerNotReachedException(string message, Exception inner) : base(message, inner)
    {
    }
}
