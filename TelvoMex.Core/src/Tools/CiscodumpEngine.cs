using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using TelvoMex.Core.Capture;
using TelvoMex.Core.Dns;
using TelvoMex.Core.Lifecycle;
using TelvoMex.Core.Threading;
using Microsoft.Extensions.Logging;
using PacketDotNet;
using Renci.SshNet;

namespace TelvoMex.Core.Tools;

public sealed class CiscodumpEngine
{
    internal const string CaptureName = "TelvoMex_cap";
    internal const string DefaultExportFlashPath = "flash:TelvoMex_cap.pcap";
    internal const string StartConfirmation = "Started capture point : TelvoMex_cap";

    private const int CommandTimeoutMs = 10000;
    private const int BannerTimeoutMs = 2000;
    private const int TeardownCommandTimeoutMs = 4000;

    // Interface names and capture filters are interpolated verbatim into IOS
    // commands. Both are validated against an explicit pattern/blacklist before
    // any command is built.
    private static readonly Regex ValidInterfacePattern = new(
        @"^[a-zA-Z][a-zA-Z0-9/.:\-]{0,63}$",
        RegexOptions.Compiled);

    private static readonly char[] ForbiddenFilterChars =
        { '\n', '\r', ';', '|', '!', '$', '`', '(', ')', '{', '}' };

    private readonly ILogger<CiscodumpEngine> _logger;
    private readonly ICiscoSessionFactory _sessions;
    private readonly ICiscoFileTransfer _transfer;
    private readonly IRemoteStateLedger _ledger;
    private readonly IDnsResolver _dns;

    public CiscodumpEngine(
        ILogger<CiscodumpEngine> logger,
        ICiscoFileTransfer transfer,
        IRemoteStateLedger ledger,
        IDnsResolver dns)
        : this(logger, new SshNetCiscoSessionFactory(), transfer, ledger, dns)
    {
    }

    internal CiscodumpEngine(
        ILogger<CiscodumpEngine> logger,
        ICiscoSessionFactory sessions,
        ICiscoFileTransfer transfer,
        IRemoteStateLedger ledger,
        IDnsResolver dns)
    {
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(sessions);
        ArgumentNullException.ThrowIfNull(transfer);
        ArgumentNullException.ThrowIfNull(ledger);
        ArgumentNullException.ThrowIfNull(dns);
        _logger = logger;
        _sessions = sessions;
        _transfer = transfer;
        _ledger = ledger;
        _dns = dns;
    }

    internal static bool IsValidInterfaceName(string iface)
    {
        if (string.IsNullOrWhiteSpace(iface))
            return false;

        return ValidInterfacePattern.IsMatch(iface);
    }

    internal static bool IsValidCaptureFilter(string filter)
    {
        if (string.IsNullOrWhiteSpace(filter))
            return false;

        // A filter longer than 256 characters is refused outright.
        if (filter.Length > 256)
            return false;

        return filter.IndexOfAny(ForbiddenFilterChars) < 0;
    }

    public Task<CiscodumpResult> CaptureAsync(
        CiscodumpConfig config,
        IProgress<string>? progress,
        CancellationToken ct)
    {
        return CaptureAsync(config, new CiscodumpRunControl(), progress, ct);
    }

    public async Task<CiscodumpResult> CaptureAsync(
        CiscodumpConfig config,
        CiscodumpRunControl control,
        IProgress<string>? progress,
        CancellationToken callerToken)
    {
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(control);

        var result = new CiscodumpResult();
        var run = new Run(config, result, control, progress);
        var sw = Stopwatch.StartNew();

        // The ledger cancels through abort.Cancel, so this linked source lets both the caller and
        // the ledger stop the run.
        using var abort = CancellationTokenSource.CreateLinkedTokenSource(callerToken);
        CancellationToken ct = abort.Token;

        try
        {
            // ----- 0. No new work begins once the ledger is draining (SPEC 6.9) ----
            RefuseIfExiting(config.Host);

            // ----- 1. Connect + learn prompt -----
            control.EnterPhase(CiscodumpPhase.Connecting);
            progress?.Report($"Connecting to {config.Host}:{config.Port}...");

            _logger.LogInformation(
                "Ciscodump: connecting to {Host}:{Port} as {User}",
                config.Host, config.Port, config.Username);

            DnsHostEntry entry = await _dns
                .ResolveAddressesAsync(config.Host, AddressFamily.Unspecified, ct)
                .ConfigureAwait(false);

            if (!entry.HasAddresses)
            {
                // Nothing else may be attempted on a host that does not exist.
                result.Error = entry.DescribeFailure() ?? $"'{config.Host}' resolved to no address";
                result.Log.Add($"!!! " + result.Error);
                progress?.Report(result.Error);
                _logger.LogWarning(
                    "Ciscodump: not connecting to {Host}: {Reason}", config.Host, result.Error);
                return Finish(run, sw);
            }

            ICiscoSession session = await ConnectToDeviceAsync(
                run, entry.Addresses, TimeSpan.FromSeconds(15), ct).ConfigureAwait(false);

            // A session that did not connect is disposed here, because no Run holds it yet to be
            // disposed in Finish.
            if (!session.IsConnected)
            {
                session.Dispose();
                result.Error = "SSH connection failed";
                return Finish(run, sw);
            }

            _logger.LogInformation("Ciscodump: SSH connected to {Host}", config.Host);
            progress?.Report("Connected. Learning the prompt...");
            result.Log.Add($"SSH connected to {config.Host}");

            var shell = session.CreateShell("TelvoMex");
            run.Session = new Session(session, shell);

            await OpenSessionAsync(run, run.Session, ct).ConfigureAwait(false);

            result.LearnedPrompt = run.Session.Reader.LearnedPrompt;

            // ----- 2. Detect device type via "show version" -----
            var version = await SendCommandAsync(run, run.Session, "show version", ct).ConfigureAwait(false);
            // This check comes after the reply, so cancellation during `show version` stops the
            // run before anything is configured.
            ct.ThrowIfCancellationRequested();
            result.DeviceType = DetectDeviceType(version);
            result.DeviceVersionLine = VersionBlockHeader(version);

            _logger.LogInformation("Ciscodump: detected device type: {Type}", result.DeviceType);

            string? refusal = CaptureRefusal(result.DeviceType);
            if (refusal != null)
            {
                result.Error = refusal;

                _logger.LogWarning(
                    "Ciscodump: refusing capture on {Host} ({Type}): {Reason}",
                    config.Host, result.DeviceType, refusal);

                result.Log.Add($"!!! {refusal}");
                progress?.Report(refusal);

                return Finish(run, sw);
            }

            // ----- 3. Validate user-supplied command inputs -----
            string iface = config.Interface ?? "any";
            if (!IsValidInterfaceName(iface))
            {
                result.Error = $"Invalid interface name: '{iface}'. Must contain only letters, digits, and /.:- characters.";
                _logger.LogWarning("Ciscodump: rejected invalid interface name: {Interface}", iface);
                return Finish(run, sw);
            }

            if (!string.IsNullOrEmpty(config.CaptureFilter))
            {
                if (!IsValidCaptureFilter(config.CaptureFilter))
                {
                    result.Error = "Invalid capture filter: contains forbidden characters. Remove semicolons, pipes, backticks, and newlines.";
                    _logger.LogWarning("Ciscodump: rejected invalid capture filter");
                    return Finish(run, sw);
                }
            }

            // Refuse a buffer size the device does not accept, naming the accepted
            // range (SPEC 6.6).
            int bufferMb = config.BufferMb;

            // Both limits are inclusive, so 1 and 100 are accepted and 0 and 101 are refused.
            if (bufferMb < 1 || bufferMb > 100)
            {
                result.Error = $"Buffer size {config.BufferMb} MB is outside the 1–100 MB the device accepts.";
                return Finish(run, sw);
            }

            progress?.Report($"Device: {result.DeviceType} ({result.DeviceVersionLine}). Checking for a leftover capture...");

            // ----- 4. Pre-flight: refuse before creating anything ----------------
            // A capture left on the device may hold data the operator still needs
            // (SPEC 6.8): name it and refuse rather than configure over it.
            string? leftover = await PreflightRefusalAsync(run, ct).ConfigureAwait(false);
            if (leftover != null)
            {
                result.Error = leftover;
                result.Log.Add("!!! " + leftover);
                progress?.Report(leftover);
                return Finish(run, sw);
            }

            // ----- 5. Optional SCP detection -----
            if (config.UseScpWhenAvailable)
            {
                run.ScpDetected = await DetectScpServerAsync(run, ct).ConfigureAwait(false);
            }

            ct.ThrowIfCancellationRequested();

            // ----- 6. Record the state being created before creating it (SPEC 6.9)
            //
            // The entry is opened only once the commands are known to be safe to
            // send, so an outcome that never configured anything leaves no record.
            // It stands until Removed() or LeftBehind() is called.
            run.Entry = _ledger.Open(
                config.Host,
                "Embedded Packet Capture 'TelvoMex_cap' on " + config.Host,
                abort.Cancel,
                TeardownBudget + TeardownBudget,
                Commands(result.DeviceType).ManualCleanup(captureRan: true, exportedFlashPath: null));

            // ----- 7. Configure + start ------------------------------------------
            result.CaptureConfigured = true;

            progress?.Report($"Configuring capture on {iface} ({config.BufferMb} MB buffer)...");

            bool started = await ConfigureAndStartAsync(run, iface, ct).ConfigureAwait(false);

            if (!started)
            {
                // The teardown runs regardless of outcome (SPEC 6.9).
                await TeardownAsync(run, reason: "start not confirmed", ct).ConfigureAwait(false);
                return Finish(run, sw);
            }

            // ----- 8. Poll for duration, watch for abort ----------------------------
            await PollAsync(run, ct).ConfigureAwait(false);

            // The teardown runs whether the poll ended on time, on Stop, or on an abort.
            bool aborted = ct.IsCancellationRequested;

            if (aborted)
                result.Error = "Cancelled";

            await TeardownAsync(
                run,
                reason: aborted
                    ? "aborted by the caller"
                    : control.StopCaptureRequested
                        ? "stopped by the operator"
                        : "normal completion",
                ct).ConfigureAwait(false);
        }
        catch (RemoteStateLedgerDrainingException ex)
        {
            // Nothing was sent yet.
            _logger.LogInformation("Ciscodump: refused — {Reason}", ex.Message);
            result.Error = "Cancelled";
            result.Log.Add($"!!! {ex.Message}");
            progress?.Report(ex.Message);
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Ciscodump: run aborted by the caller");
            result.Error = "Cancelled";
            await TeardownAsync(run, reason: "aborted by the caller", ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ciscodump: capture failed — {Error}", ex.Message);
            result.Error = ex.Message;
            await TeardownAsync(run, reason: $"error: {ex.Message}", ct).ConfigureAwait(false);
        }

        return Finish(run, sw);
    }

    private CiscodumpResult Finish(Run run, Stopwatch sw)
    {
        // The ledger entry and the session are released on every path.
        run.Entry?.Dispose();
        run.Session?.Dispose();

        sw.Stop();
        CiscodumpResult result = run.Result;
        result.Duration = sw.Elapsed;
        run.Control.EnterPhase(CiscodumpPhase.Finished);

        // The retrieval outcome is logged on its own line (SPEC 11.11). Never a
        // file path without the packet count next to it.
        CaptureRetrieval retrieval = result.Retrieval;

        switch (retrieval.Outcome)
        {
            case RetrievalOutcome.Retrieved:
                _logger.LogInformation(
                    "Ciscodump: saved {Packets} packets ({Bytes} bytes) to {Path} via {Method}; timestamps {Fidelity}; device reported {Reported} received, {Dropped} dropped",
                    retrieval.PacketsWritten, retrieval.BytesWritten, retrieval.FilePath,
                    retrieval.Method, retrieval.Timestamps, result.PacketsReportedByDevice, result.PacketsDroppedByDevice);
                run.Progress?.Report(Inv($"Saved {retrieval.PacketsWrittenText} packets ({retrieval.BytesWritten:N0} bytes) to {retrieval.FilePath}"));
                break;

            case RetrievalOutcome.Partial:
                _logger.LogWarning(
                    "Ciscodump: PARTIAL — {Packets} of {Reported} packets ({Bytes} bytes) to {Path} via {Method}: {Detail}",
                    retrieval.PacketsWritten, result.PacketsReportedByDevice, retrieval.BytesWritten,
                    retrieval.FilePath, retrieval.Method, retrieval.Detail);
                run.Progress?.Report(Inv($"Saved {retrieval.PacketsWrittenText} of {result.PacketsReportedByDevice?.ToString("N0", CultureInfo.InvariantCulture) ?? "?"} packets ({retrieval.BytesWritten:N0} bytes) to {retrieval.FilePath} — {retrieval.Detail}"));
                break;

            // Nothing was retrieved and the caller must be told this plainly. The
            // teardown warning carries the capture's name and the exact commands.
            case RetrievalOutcome.LeftOnDevice:
                _logger.LogWarning(
                    "Ciscodump: nothing retrieved ({Outcome}): {Detail}",
                    retrieval.Outcome, retrieval.Detail);
                break;

            case RetrievalOutcome.Failed:
                _logger.LogWarning(
                    "Ciscodump: nothing retrieved ({Outcome}): {Detail}",
                    retrieval.Outcome, retrieval.Detail);
                break;
        }

        if (result.TeardownWarning != null)
        {
            // Deliberately not truncated: this names the device state still in
            // place and the operator needs all of it (SPEC 6.9).
            run.Progress?.Report(result.TeardownWarning);
        }

        return result;
    }

    // ------------------------------------------------------------------
    // Prompt readiness and display settings.
    // ------------------------------------------------------------------

    // Drains the opening banner, learns the prompt, turns paging off and, when
    // the prompt shows user mode, attempts `enable`. Echo is never disabled:
    // the echo is what identifies the prompt.
    private async Task OpenSessionAsync(Run run, Session s, CancellationToken ct, int timeoutMs = CommandTimeoutMs)
    {
        // Learn + drain the opening banner, prompt, and MOTD. Drained so that
        // they are not confused with the response to the next command.
        string banner = await s.Reader
            .ReadUntilPromptAsync(s.Shell, BannerTimeoutMs, ct).ConfigureAwait(false);

        if (banner.Length > 0)
        {
            _logger.LogDebug("Ciscodump RX (banner): {Banner}",
                banner.Length > 200 ? banner.Substring(0, 200) + "..." : banner);
            run.Result.Log.Add(banner.Length > 500 ? banner.Substring(0, 500) + "..." : banner);
        }

        s.Reader.Learn(banner); // ensure prompt is learned even if banner had no prompt

        // Disable IOS paging so command output is never "cut off" mid-stream (SPEC6.6).
        string widthReply = await SendCommandAsync(run, s, "terminal length 0", ct, timeoutMs).ConfigureAwait(false);
        s.Reader.Learn(widthReply);

        // If 'terminal length 0' was not echoed, the reply is stale and must be
        // drained before anything else is sent.
        if (!widthReply.Contains("terminal length 0", StringComparison.Ordinal))
        {
            string stale = await s.Reader
                .ReadUntilPromptAsync(s.Shell, BannerTimeoutMs, ct).ConfigureAwait(false);

            _logger.LogDebug("Ciscodump RX (drained echo): {Rest}",
                stale.Length > 200 ? stale.Substring(0, 200) + "..." : stale);
            run.Result.Log.Add(stale.Length > 500 ? stale.Substring(0, 500) + "..." : stale);

            s.Reader.Learn(stale);
        }

        _logger.LogDebug("Ciscodump: learned prompt {Prompt}", s.Reader.LearnedPrompt ?? "(none)");

        // A prompt ending in ">" is user mode; captures require privileged mode,
        // so attempt enable, answering a password prompt when one is configured.
        if (s.Reader.LearnedPrompt?.EndsWith('>') == true)
        {
            _logger.LogDebug("Ciscodump: in user mode, attempting enable");

            string enableReply = await SendCommandAsync(run, s, "enable", ct, timeoutMs, expectPassword: true).ConfigureAwait(false);

            // Without a configured password, the reply is still learned, and a password prompt is
            // left unanswered.
            if (enableReply.Contains("Password:", StringComparison.Ordinal)
                && !string.IsNullOrEmpty(run.Config.EnablePassword))
            {
                s.Shell.WriteLine(run.Config.EnablePassword);
                _logger.LogDebug("Ciscodump TX: ***REDACTED*** (enable password)");
                run.Result.Log.Add(">>> ***REDACTED*** (enable password)");

                enableReply = await s.Reader
                    .ReadUntilPromptAsync(s.Shell, timeoutMs, ct).ConfigureAwait(false);
            }

            s.Reader.Learn(enableReply);
        }
    }

    // SPEC 6.8, pre-flight: does a capture named TelvoMex_cap already exist?
    private async Task<string?> PreflightRefusalAsync(Run run, CancellationToken ct)
    {
        string reply = await SendCommandAsync(run, run.Session!, "show monitor capture " + CaptureName, ct).ConfigureAwait(false);
        return LeftoverRefusal(reply, run.Config.Host);
    }

    // What the reply to `show monitor capture TelvoMex_cap` means for the
    // pre-flight. Null means nothing exists at the name and the configuration
    // may proceed.
    //
    // Everything else is a refusal: an existing capture is named with the state
    // found (SPEC 6.8), and a reply that does not answer the question is
    // reported as unreadable.
    internal static string? LeftoverRefusal(string reply, string host)
    {
        Match status = CaptureStatus.Match(reply);

        if (status.Success)
        {
            string state = status.Value.Trim();

            return $"A capture named {CaptureName} already exists on {host} ({state}). " +
                   $"It may hold data from an earlier run. " +
                   $"To keep it: `monitor capture {CaptureName} export {DefaultExportFlashPath}`, then transfer the file off the switch. " +
                   $"To discard it: `no monitor capture {CaptureName}`. Then start again. No capture was configured.";
        }

        // IOS named the missing capture, which confirms the name is free.
        if (reply.Contains("does not exist", StringComparison.OrdinalIgnoreCase))
            return null;

        // The first non-empty line is the command echo and is skipped; at most the next three
        // lines are joined with " / ".
        string replyLines = string.Join(" / ", reply.Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.Length > 0)
            .Skip(1)
            .Take(3));

        return $"Could not tell whether a capture named {CaptureName} already exists on {host}: " +
               $"the device answered \"{replyLines}\". No capture was configured.";
    }

    // Does the device's running-config already carry `ip scp server enable`?
    // A read that does not return to the prompt within its budget, or that the
    // device refuses, counts as "SCP not available"; the late reply is drained
    // before the next command.
    private async Task<bool> DetectScpServerAsync(Run run, CancellationToken ct)
    {
        Session s = run.Session!;

        run.Progress?.Report("Checking whether the device already runs an SCP server...");

        // A pipe filter rather than the whole running-config keeps the reply short.
        string reply = await SendCommandAsync(run, s, "show running-config | include ^ip scp server enable", ct,
            (int)CiscoCapturePolicy.RunningConfigBudget.TotalMilliseconds).ConfigureAwait(false);

        if (!s.Reader.EndsAtPrompt(reply))
        {
            _logger.LogWarning(
                "Ciscodump: running-config read did not reach the prompt within {Budget}; SCP not used",
                CiscoCapturePolicy.RunningConfigBudget);
            await s.Reader.ReadUntilPromptAsync(s.Shell,
                TeardownCommandTimeoutMs, ct).ConfigureAwait(false);
            return false;
        }

        if (LooksLikeCliError(reply))
            return false;

        return ScpServerEnabled(reply);
    }

    // Whether a `show running-config | include …` reply carries the exact
    // `ip scp server enable` line.
    internal static bool ScpServerEnabled(string reply)
    {
        return reply.Split('\n')
            .Select(l => l.Trim())
            .Any(l => l.Equals("ip scp server enable", StringComparison.Ordinal));
    }

    // The privileged session is open: define the capture, give it a storage buffer,
    // a duration limit, and a filter, then start it. A start with no confirmation
    // in the device's own reply is NOT a start.
    private async Task<bool> ConfigureAndStartAsync(Run run, string iface, CancellationToken ct)
    {
        Session s = run.Session!;
        CiscodumpConfig config = run.Config;
        CiscodumpResult result = run.Result;

        // Without a filter, `match any` makes a complete configuration.
        await SendCommandAsync(run, s, $"monitor capture {CaptureName} interface {iface} both", ct).ConfigureAwait(false);

        await SendCommandAsync(run, s,
            string.IsNullOrEmpty(config.CaptureFilter)
                ? "monitor capture TelvoMex_cap match any"
                : "monitor capture TelvoMex_cap match " + config.CaptureFilter, ct).ConfigureAwait(false);

        await SendCommandAsync(run, s,
            $"monitor capture {CaptureName} buffer size {config.BufferMb}", ct).ConfigureAwait(false);

        await SendCommandAsync(run, s,
            $"monitor capture {CaptureName} limit duration {config.DurationSeconds + 60}", ct).ConfigureAwait(false);

        // Start, and demand a confirmation. A reply that is silence — or only a
        // prompt — is not the device saying it started.
        var reply = await SendCommandAsync(run, s, "monitor capture TelvoMex_cap start", ct).ConfigureAwait(false);

        if (!reply.Contains(StartConfirmation, StringComparison.Ordinal))
        {
            // As in LeftoverRefusal, the echo line is skipped and up to three reply lines are
            // quoted.
            string replyLines = string.Join(" / ", reply.Split('\n')
                .Select(l => l.Trim())
                .Where(l => l.Length > 0)
                .Skip(1)
                .Take(3));

            result.Error =
                $"The device did not confirm the capture started (expected \"{StartConfirmation}\", " +
                $"it said \"{replyLines}\"). Nothing was captured.";

            _logger.LogWarning("Ciscodump: start not confirmed on {Host}: {Reply}", config.Host, replyLines);
            return false;
        }

        result.CaptureStarted = true;
        result.CaptureStartedAt = DateTimeOffset.UtcNow;
        run.Control.CaptureStarted = true;
        run.Control.EnterPhase(CiscodumpPhase.Capturing);

        _logger.LogInformation(
            "Ciscodump: capture active, polling every {Interval}ms for {Duration}s",
            config.PollIntervalMs, config.DurationSeconds);

        run.Progress?.Report($"Capturing… {config.DurationSeconds}s left");
        return true;
    }

    // Sit out the duration. The capture is running on the device and nothing here
    // is reading it; this only decides when to stop. It returns on its own so the
    // same teardown path serves a full duration, a Stop press, and an abort.
    private async Task PollAsync(Run run, CancellationToken ct)
    {
        Session s = run.Session!;
        CiscodumpConfig config = run.Config;
        CiscodumpRunControl control = run.Control;

        DateTimeOffset captureEnd = DateTimeOffset.UtcNow + TimeSpan.FromSeconds(config.DurationSeconds);

        // Try `capture-statistics` first and fall back to the status query for
        // the rest of the run the first time the device refuses it (SPEC 6.6).
        bool statisticsSupported = true;

        // Stop ends the wait exactly as an abort would.
        using CancellationTokenSource pollDelay = CancellationTokenSource.CreateLinkedTokenSource(
            ct, control.StopCaptureToken);

        // A device that answers every status query promptly must not be able to
        // keep this loop alive past the end of the capture.
        while (DateTimeOffset.UtcNow < captureEnd
            && !ct.IsCancellationRequested && !control.StopCaptureRequested)
        {
            try
            {
                await Task.Delay(config.PollIntervalMs, pollDelay.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Either the caller is gone or Stop was pressed — the teardown
                // is the same either way.
                return;
            }

            // Checked again after the delay, so no status command is sent once Stop or abort has
            // arrived.
            if (ct.IsCancellationRequested || control.StopCaptureRequested)
                break;

            // The remaining time is rounded to whole seconds and never goes below 0.
            int remaining = Math.Max(0, (int)Math.Round((captureEnd - DateTimeOffset.UtcNow).TotalSeconds));

            if (statisticsSupported)
            {
                string reply = await SendCommandAsync(run, s,
                    "show monitor capture " + CaptureName + " capture-statistics", ct).ConfigureAwait(false);

                if (LooksLikeCliError(reply))
                {
                    statisticsSupported = false;

                    _logger.LogInformation(
                        "Ciscodump: capture-statistics not supported on {Host}; polling status only",
                        config.Host);
                }
                else
                {
                    // A figure that does not parse is left out rather than recorded.
                    int? polled = ParseReportedPackets(reply);
                    int? dropped = ParseDroppedPackets(reply);

                    if (polled is int count)
                        control.LastReportedPackets = count;

                    run.Progress?.Report(polled is null
                        ? Inv($"Capturing… {remaining}s left")
                        : dropped is > 0
                            ? Inv($"Capturing… {remaining}s left · {polled:N0} packets received · {dropped:N0} dropped")
                            : Inv($"Capturing… {remaining}s left · {polled:N0} packets received"));
                    // With statistics working, the status query below is skipped for this tick.
                    continue;
                }
            }

            string status = await SendCommandAsync(run, s,
                "show monitor capture " + CaptureName, ct).ConfigureAwait(false);

            Match m = CaptureStatus.Match(status);

            // Only an explicit Inactive ends the poll early. An unreadable status keeps polling.
            if (m.Success && m.Groups[1].Value.Equals("Inactive", StringComparison.OrdinalIgnoreCase))
            {
                // The device stopped the capture itself; go straight to the teardown.
                _logger.LogInformation(
                    "Ciscodump: capture reported Inactive before the duration elapsed; ending the poll");

                run.Progress?.Report("The device reports the capture inactive; stopping...");
                break;
            }

            run.Progress?.Report($"Capturing… {remaining}s left");
        }
    }

    // ------------------------------------------------------------------
    // Teardown and retrieval (SPEC 6.7, 6.9, 11.11)
    // ------------------------------------------------------------------

    // No new device work begins while the ledger is draining.
    private void RefuseIfExiting(string host)
    {
        if (_ledger.IsDraining)
            throw new RemoteStateLedgerDrainingException(host);
    }

    // SPEC 6.9 + 6.7. Stop, retrieve, remove. Called on the normal path and on
    // every failure path after the capture was configured; a second call is a no-op.
    //
    // Stop and remove each run to their own budget rather than to the caller's
    // token: abort must not skip them (SPEC 6.9). Retrieval runs at most once.
    //
    // Every fall-through below — stop not confirmed, data not retrieved, remove
    // rejected — leaves the capture on the device, and each records the exact
    // commands to run by hand.
    private async Task TeardownAsync(Run run, string reason, CancellationToken ct)
    {
        CiscodumpResult result = run.Result;

        // Teardown happens at most once per run, and only after configuration began. This guard
        // makes the later call from a catch block harmless.
        if (!result.CaptureConfigured || result.TeardownAttempted)
            return;

        result.TeardownAttempted = true;

        CiscodumpConfig config = run.Config;
        CiscodumpRunControl control = run.Control;
        CiscoCaptureCommands capture = Commands(result.DeviceType);

        control.EnterPhase(CiscodumpPhase.Stopping);
        run.Progress?.Report("Stopping capture...");

        // A fresh budget not linked to ct, so an abort does not cut the stop short.
        using var stopBudget = new CancellationTokenSource(TeardownBudget);
        bool stopped = await StopAsync(run, capture, stopBudget.Token).ConfigureAwait(false);

        if (!stopped)
        {
            // The stop was not confirmed. The capture may still be running, so
            // nothing is retrieved or removed.
            _logger.LogWarning(
                "Ciscodump: stop was not confirmed on {Host} ({Reason})", config.Host, reason);

            result.TeardownSucceeded = false;
            result.ManualCleanupCommands = capture.ManualCleanup(
                captureRan: result.CaptureStarted, exportedFlashPath: result.ExportedFlashPath);

            result.TeardownWarning = $"TelvoMex could not stop its capture on {config.Host}. Run these on the device:\n  "
                + string.Join("\n  ", result.ManualCleanupCommands);

            result.Log.Add($"!!! {result.TeardownWarning}");

            _logger.LogError(
                "Ciscodump: LEFT STATE ON DEVICE {Host} — manual cleanup required: {Commands}",
                config.Host, string.Join(" ; ", result.ManualCleanupCommands));

            run.Entry?.LeftBehind(result.TeardownWarning, result.ManualCleanupCommands);
            return;
        }

        control.EnterPhase(CiscodumpPhase.Retrieving);

        // Retrieval runs only if a capture was started, the device accepted the
        // stop, this run is not aborting, the operator did not discard it, and
        // the session is still up. It never runs a second time (SPEC 6.7).
        if (result.CaptureStarted && !ct.IsCancellationRequested && !control.DiscardRequested
            && !run.RetrievalStarted && run.Session?.IsConnected == true)
        {
            run.RetrievalStarted = true;

            try
            {
                result.Retrieval = await RetrieveAsync(run, capture, ct).ConfigureAwait(false);

                if (result.Retrieval.Outcome == RetrievalOutcome.Retrieved)
                    control.MarkRetrieved();
            }
            catch (OperationCanceledException)
            {
                result.Retrieval = result.Retrieval
                    with { Outcome = RetrievalOutcome.LeftOnDevice, Detail = "retrieval was aborted" };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ciscodump: retrieval failed");
                result.Retrieval = new CaptureRetrieval(
                    RetrievalOutcome.Failed, result.Retrieval.Method,
                    result.Retrieval.FilePath, result.Retrieval.PacketsWritten, result.Retrieval.BytesWritten,
                    result.Retrieval.Timestamps, ex.Message);
            }
        }
        else if (result.CaptureStarted && result.Retrieval.Outcome == RetrievalOutcome.Failed)
        {
            // Retrieval did not run: record why.
            result.Retrieval = result.Retrieval with
            {
                Outcome = control.DiscardRequested || result.PacketsReportedByDevice is 0
                    ? RetrievalOutcome.Failed
                    : RetrievalOutcome.LeftOnDevice,
                Detail = control.DiscardRequested
                    ? "discarded by the operator"
                    : result.PacketsReportedByDevice is 0
                        ? "the device reported no packets; there was nothing to retrieve"
                        : ct.IsCancellationRequested
                            ? "the run was aborted before retrieval"
                            : "the session was gone before retrieval",
            };
        }

        control.EnterPhase(CiscodumpPhase.Removing);

        // SPEC 6.7, 6.9: removal goes ahead only when nothing is lost by it — the
        // buffer was retrieved, held no packets, never started, or the operator
        // discarded it. Otherwise the capture is left with the exact commands.
        bool zeroPackets = !result.CaptureStarted || result.PacketsReportedByDevice is 0;

        bool retrieved = result.Retrieval.Outcome == RetrievalOutcome.Retrieved
                         || zeroPackets
                         || control.DiscardRequested;

        // Packets may still be in the buffer, or in an exported file on the
        // flash; the manual commands name both.
        bool dataMayRemain = result.CaptureStarted && zeroPackets == false
                             && result.Retrieval.Outcome != RetrievalOutcome.Retrieved;

        if (!retrieved)
        {
            result.TeardownSucceeded = false;
            result.CaptureLeftOnDevice = true;
            result.ManualCleanupCommands = capture.ManualCleanup(
                dataMayRemain, result.ExportedFlashPath);

            result.TeardownWarning = LeftOnDeviceWarning(
                config.Host, result.PacketsReportedByDevice, result.ExportedFlashPath);

            result.Log.Add($"!!! {result.TeardownWarning}");

            _logger.LogWarning(
                "Ciscodump: capture LEFT on {Host} with {Count} packets unretrieved ({Reason})",
                config.Host, result.PacketsReportedByDevice?.ToString(CultureInfo.InvariantCulture) ?? "an unknown number of", reason);

            run.Entry?.LeftBehind(result.TeardownWarning, result.ManualCleanupCommands);
            return;
        }

        run.Progress?.Report("Removing capture from device...");

        using var removeBudget = new CancellationTokenSource(TeardownBudget);
        bool removed = await RemoveAsync(run, capture, removeBudget.Token).ConfigureAwait(false);

        if (removed)
        {
            result.TeardownSucceeded = true;
            // captureRan false leaves only the flash-file commands, for an export that could not
            // be deleted.
            result.ManualCleanupCommands = capture.ManualCleanup(captureRan: false, result.ExportedFlashPath);
            _logger.LogInformation(
                "Ciscodump: capture removed from {Host} ({Reason}{Reconnect})",
                config.Host, reason, run.Reconnected ? ", via cleanup reconnect" : "");

            run.Entry?.Removed();
        }
        else
        {
            result.TeardownSucceeded = false;
            result.ManualCleanupCommands = capture.ManualCleanup(
                captureRan: dataMayRemain, result.ExportedFlashPath);

            result.TeardownWarning = $"TelvoMex could not remove its capture from {config.Host}. Run these on the device:\n  "
                + string.Join("\n  ", result.ManualCleanupCommands);

            result.Log.Add($"!!! {result.TeardownWarning}");

            _logger.LogError(
                "Ciscodump: LEFT STATE ON DEVICE {Host} — manual cleanup required: {Commands}",
                config.Host, string.Join(" ; ", result.ManualCleanupCommands));

            run.Entry?.LeftBehind(result.TeardownWarning, result.ManualCleanupCommands);
        }
    }

    // The sentence an operator is owed when a run ends with the capture still on
    // the device (SPEC 6.7). It names the capture, names the commands, and never
    // invents a packet count the device did not report.
    internal static string LeftOnDeviceWarning(string host, int? packets, string? exportedFlashPath)
    {
        string count = packets is { } p
            ? p.ToString("N0", CultureInfo.InvariantCulture)
            : "an unknown number of";

        if (exportedFlashPath is { })
            return $"Capture {CaptureName} on {host} was exported to {exportedFlashPath} ({count} packets) and its buffer is gone. " +
                   $"Transfer {exportedFlashPath} off the switch with your own SCP client, then `delete {exportedFlashPath}` and `no monitor capture {CaptureName}`.";

        return $"Capture {CaptureName} on {host} is stopped and holds {count} packets. " +
               $"To keep it: `monitor capture {CaptureName} export {DefaultExportFlashPath}`, then transfer the file off the switch. " +
               $"To discard: `no monitor capture {CaptureName}`.";
    }

    private async Task<bool> StopAsync(Run run, CiscoCaptureCommands commands, CancellationToken budget)
    {
        Session? s = await EnsureSessionAsync(run, budget).ConfigureAwait(false);
        if (s == null)
            return false;

        if (run.NeedsDrain)
        {
            // Drain whatever the last display left behind so it is not mistaken
            // for the reply to this command. The wait is bounded.
            await s.Reader.ReadUntilPromptAsync(s.Shell, TeardownCommandTimeoutMs, budget).ConfigureAwait(false);
            run.NeedsDrain = false;
        }

        bool allOk = true;
        int? fromStop = null;
        int? fromStatistics = null;
        int? dropped = null;

        foreach (string cmd in commands.Stop)
        {
            if (budget.IsCancellationRequested)
                return false;

            // A stop command that never came back to a prompt is not a stop the
            // device confirmed.
            string reply = await SendCommandAsync(run, s, cmd, budget, TeardownCommandTimeoutMs, tolerateTransportLoss: true).ConfigureAwait(false);

            // A reply counts only if it is non-empty, returns to the prompt and echoes the
            // command. Anything less means the device may not have run the command, so one
            // reconnect is tried.
            if (reply.Length == 0 || !s.Reader.EndsAtPrompt(reply) || !reply.Contains(cmd, StringComparison.Ordinal))
            {
                Session? fresh = await EnsureSessionAsync(run, budget).ConfigureAwait(false);
                // The same session coming back means no reconnect happened: either the session
                // still looked connected or the one reconnect was already used. Retrying on it
                // would repeat the same failure.
                if (fresh == null || fresh == s)
                {
                    allOk = false;
                    continue;
                }

                s = fresh;
                reply = await SendCommandAsync(run, s, cmd, budget, TeardownCommandTimeoutMs, tolerateTransportLoss: true).ConfigureAwait(false);

                if (reply.Length == 0 || !s.Reader.EndsAtPrompt(reply) || !reply.Contains(cmd, StringComparison.Ordinal))
                {
                    allOk = false;
                    continue;
                }
            }

            // Only a refused `monitor capture` command fails the stop. A refused statistics query
            // does not.
            if (LooksLikeCliError(reply) && cmd.StartsWith("monitor capture", StringComparison.Ordinal))
                allOk = false;

            // SPEC 6.6: the packet count is taken from whichever command the
            // device accepts.
            if (cmd.Contains("capture-statistics", StringComparison.Ordinal))
                fromStatistics ??= ParseReportedPackets(reply);
            else
                fromStop ??= ParseReportedPackets(reply);

            dropped ??= ParseDroppedPackets(reply);
        }

        // Received and dropped counts are both recorded (SPEC 6.3); a count
        // already on the result is kept.
        run.Result.PacketsReportedByDevice = run.Result.PacketsReportedByDevice ?? fromStatistics ?? fromStop;
        run.Result.PacketsDroppedByDevice = run.Result.PacketsDroppedByDevice ?? dropped;

        if (run.Result.PacketsReportedByDevice is int reported)
            run.Control.LastReportedPackets = reported;

        return allOk;
    }

    private async Task<bool> RemoveAsync(Run run, CiscoCaptureCommands commands, CancellationToken budget)
    {
        Session? s = await EnsureSessionAsync(run, budget).ConfigureAwait(false);
        if (s == null)
            return false;

        if (run.NeedsDrain)
        {
            await s.Reader.ReadUntilPromptAsync(s.Shell, TeardownCommandTimeoutMs, budget).ConfigureAwait(false);
            run.NeedsDrain = false;
        }

        bool allOk = true;

        foreach (string cmd in commands.Remove)
        {
            if (budget.IsCancellationRequested)
                return false;

            // Removal is only reported as done on a known prompt.
            string reply = await SendCommandAsync(run, s, cmd, budget, TeardownCommandTimeoutMs, tolerateTransportLoss: true).ConfigureAwait(false);

            if (reply.Length == 0 || !s.Reader.EndsAtPrompt(reply) || !reply.Contains(cmd, StringComparison.Ordinal))
            {
                Session? fresh = await EnsureSessionAsync(run, budget).ConfigureAwait(false);
                if (fresh == null || fresh == s)
                {
                    allOk = false;
                    continue;
                }

                s = fresh;
                reply = await SendCommandAsync(run, s, cmd, budget, TeardownCommandTimeoutMs, tolerateTransportLoss: true).ConfigureAwait(false);

                if (reply.Length == 0 || !s.Reader.EndsAtPrompt(reply) || !reply.Contains(cmd, StringComparison.Ordinal))
                {
                    allOk = false;
                    continue;
                }
            }

            // Any CLI error during removal means the capture may still exist.
            if (LooksLikeCliError(reply))
                allOk = false;
        }

        return allOk;
    }

    // Address-ordered connection (SPEC 11.13). An address where no SSH server
    // answers is followed by the next one; a server that answered and refused
    // the login is reported and not retried. Each address tried is logged.
    private async Task<ICiscoSession> ConnectToDeviceAsync(
        Run run,
        IReadOnlyList<IPAddress> addresses,
        TimeSpan timeout,
        CancellationToken ct)
    {
        CiscodumpConfig config = run.Config;
        List<(IPAddress Address, Exception Failure)> unreached = new();

        for (int i = 0; i < addresses.Count; i++)
        {
            IPAddress address = addresses[i];

            try
            {
                ICiscoSession conn = await _sessions
                    .ConnectAsync(address.ToString(), config.Port, config.Username, config.Password, timeout, ct)
                    .ConfigureAwait(false);

                // The literal that connected is the one cleanup reconnects to.
                run.DeviceAddress = address.ToString();
                return conn;
            }
            catch (Exception ex) when (!ct.IsCancellationRequested && MayTryNextAddress(ex))
            {
                run.Result.Log.Add($"!!! SSH to {config.Host} at {address}: no SSH server answered, so no login was sent — {ex.Message}");

                _logger.LogInformation(
                    "Ciscodump: {Host} at {Address} did not answer as an SSH server: {Error}",
                    config.Host, address, ex.Message);

                unreached.Add((address, ex));
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                // The server exists and refused this login. Nothing else is
                // tried: looking for an address that authenticates would be
                // credential guessing by another name (SPEC 11.13).
                int untried = addresses.Count - i - 1;
                run.Result.Log.Add(
                    $"!!! SSH login to {config.Host} at {address} failed — {ex.Message}" +
                    (untried > 0 ? $" (the device's {untried} other address{(untried == 1 ? "" : "es")} not tried, so the login is not repeated)" : ""));
                throw;
            }
        }

        // With a single unreachable address, its own exception is rethrown with its original stack
        // trace rather than being wrapped in the aggregate message.
        if (unreached.Count == 1)
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(unreached[0].Failure);

        string message =
            $"No address of '{config.Host}' answered as an SSH server: " +
            string.Join("; ", unreached.Select(u => $"{u.Address} — {u.Failure.Message}"));

        throw new CiscoSshServerNotReachedException(message, unreached[^1].Failure);
    }

    // Only a failure to REACH the server may be followed by the next address.
    // A server that answered and refused is reported, not retried.
    internal static bool MayTryNextAddress(Exception failure) =>
        failure is SocketException or CiscoSshServerNotReachedException;

    // Returns the live session, reconnecting once if the old one died.
    //
    // A null return lets each teardown step declare a device state that was
    // never verified rather than assuming one.
    private async Task<Session?> EnsureSessionAsync(Run run, CancellationToken budget)
    {
        // A live session is reused as is, with no reconnect.
        if (run.Session?.IsConnected == true)
            return run.Session;

        // One reconnect per run. After that, every caller gets null.
        if (run.Reconnected)
            return null;
        run.Reconnected = true;

        CiscodumpConfig config = run.Config;

        _logger.LogWarning(
            "Ciscodump: the session to {Host} is gone; reconnecting once to finish", config.Host);

        try
        {
            // The address the first connection used is the one to return to; the
            // host is not resolved again (SPEC 11.13).
            ICiscoSession conn = await _sessions.ConnectAsync(
                run.DeviceAddress, config.Port, config.Username, config.Password,
                TimeSpan.FromSeconds(10), budget).ConfigureAwait(false);

            ICiscoShell shell = conn.CreateShell("TelvoMex-cleanup");
            var fresh = new Session(conn, shell);

            await OpenSessionAsync(run, fresh, budget, TeardownCommandTimeoutMs).ConfigureAwait(false);

            // The old session is replaced only after the new one has opened and learned its
            // prompt.
            run.Session?.Dispose();
            run.Session = fresh;

            return fresh;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Ciscodump: cleanup reconnect to {Host} failed", config.Host);
            return null;
        }
    }

    // SPEC 6.7. When the device runs an SCP server, try a `flash:` export and
    // pull first; otherwise, or when that gives up before exporting, dump the
    // buffer over the session.
    private async Task<CaptureRetrieval> RetrieveAsync(Run run, CiscoCaptureCommands commands, CancellationToken ct)
    {
        TimeSpan budget = CiscoCapturePolicy.RetrievalBudget(run.Config.BufferMb);
        DateTimeOffset deadline = DateTimeOffset.UtcNow + budget;

        Directory.CreateDirectory(run.Config.OutputDirectory);

        if (run.ScpDetected)
        {
            CaptureRetrieval? exported = await TryExportAndPullAsync(run, ct).ConfigureAwait(false);

            if (exported != null)
                return exported;
        }

        // The last Retrieve command is the buffer dump itself. The earlier ones are the timestamp
        // queries.
        string dumpCommand = commands.Retrieve[^1];
        return await RetrieveByDumpAsync(run, dumpCommand, RetrievalMethod.BufferDump, deadline, ct).ConfigureAwait(false);
    }

    // One shared stem for the files a dump writes, so the raw transcript and the
    // parsed file always sit together.
    private static string OutputFileStem(Run run) => CaptureName + "_" + SafeHost(run.Config.Host);

    // The host is an IP literal or a DNS name, and a colon or slash must never
    // make the filename ambiguous.
    private static string SafeHost(string host)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        // Colons are replaced as well as invalid filename characters. For example, "fe80::1"
        // becomes "fe80__1".
        return new string(host.Select(c => invalid.Contains(c) || c == ':' ? '_' : c).ToArray());
    }

    // SPEC 6.7's hex-dump route. The dump is written to a raw transcript while it
    // arrives, unabridged, and parsed into a pcapng file.
    //
    // Failures, and what follows each:
    //   1. the display could not be stopped after an idle timeout, an expired
    //      budget or an operator stop -> the session is disconnected (SPEC 6.5);
    //   2. the dump ended early or did not parse -> Partial, with the raw
    //      transcript kept and the next command set to drain first;
    //   3. the dump ran through but its frame count differs from the device's ->
    //      Partial.
    private async Task<CaptureRetrieval> RetrieveByDumpAsync(
        Run run, string dumpCommand, RetrievalMethod method, DateTimeOffset deadline, CancellationToken ct)
    {
        Session s = run.Session!;
        CiscodumpResult result = run.Result;
        CiscodumpRunControl control = run.Control;

        int? expected = result.PacketsReportedByDevice;

        TimeSpan budget = deadline - DateTimeOffset.UtcNow;
        if (budget <= TimeSpan.Zero)
            return new(RetrievalOutcome.LeftOnDevice, method, null, 0, 0, TimestampFidelity.CaptureStartOnly,
                "the retrieval budget was already spent");

        // Only a live buffer dump can ask the device for per-frame times. A dump of an exported
        // file uses the capture start for every frame.
        TimestampPlan plan = method == RetrievalMethod.BufferDump
            ? await ResolveTimestampsAsync(run, expected, ct).ConfigureAwait(false)
            : new TimestampPlan(TimestampFidelity.CaptureStartOnly, null, null,
                "every frame carries the instant the capture started (the exported file's own times were not readable over the session)");

        // The raw transcript and the parsed packets are two different artefacts
        // and neither may stand in for the other (SPEC 6.6).
        (FileStream rawStream, string rawPath) = SecureFileHelper.CreateNewOwnerOnly(
            run.Config.OutputDirectory, OutputFileStem(run), run.StampTime, ".dump.txt");
        FileStream pcapStream;
        string path;

        try
        {
            (pcapStream, path) = SecureFileHelper.CreateNewOwnerOnly(
                run.Config.OutputDirectory, OutputFileStem(run), run.StampTime, ".pcapng");
        }
        catch
        {
            rawStream.Dispose();
            TryDeleteClaimedFile(rawPath);
            throw;
        }

        // Frames without a device time are stamped at the capture's start.
        DateTimeOffset anchor = result.CaptureStartedAt ?? DateTimeOffset.UtcNow;

        // The file's description records where the capture came from and how
        // far its timestamps can be trusted.
        string description =
            $"Cisco Embedded Packet Capture retrieved by TelvoMex from {run.Config.Host} " +
            $"({result.DeviceVersionLine ?? "device version unknown"}) via `{dumpCommand}`. " +
            $"Device reported {expected?.ToString(CultureInfo.InvariantCulture) ?? "no count of"} packets received" +
            $"{(result.PacketsDroppedByDevice is int dropped ? $", {dropped} dropped" : "")}. " +
            $"Timestamps: {plan.Fidelity} — {plan.Description}.";

        var parser = new CiscoHexDumpParser();
        int written = 0;
        string? writeFault = null;
        int lines = 0;
        ReadLinesOutcome outcome;
        long bytesWritten;

        using (var sink = new StreamWriter(rawStream))
        using (pcapStream)
        using (var pcapng = new PcapngWriter(pcapStream, LinkLayers.Ethernet, description,
            (run.Config.Interface ?? "any") + " on " + run.Config.Host, false))
        {
            void Emit(ParsedFrame frame)
            {
                // After the first write fault, every later frame is skipped, so the file ends at
                // the last good frame.
                if (writeFault != null)
                    return;

                byte[] payload = frame.Bytes;

                // A frame whose last tokens may have been ASCII text is trimmed
                // to the length `buffer brief` reported for it.
                if (frame.AmbiguousTail
                    && plan.Lengths is { } plen
                    && frame.Ordinal < plen.Count
                    && plen[frame.Ordinal] is int declared && declared > 0 && declared < payload.Length)
                {
                    // Only a frame with an ambiguous tail is trimmed, and only to a shorter
                    // positive length from `buffer brief`. For example, 70 parsed bytes with a
                    // declared length of 64 keeps 64.
                    payload = payload[..declared];
                }

                DateTimeOffset when;

                if (plan.Fidelity == TimestampFidelity.RelativeToFirstPacket
                    && frame.SummarySeconds is double rel)
                {
                    when = anchor + TimeSpan.FromSeconds(rel);
                }
                else if (plan.PerFrame is { } perFrame && frame.Ordinal < perFrame.Count)
                {
                    when = perFrame[frame.Ordinal];
                }
                else
                {
                    when = anchor;
                }

                try
                {
                    pcapng.WritePacket(payload, when, PcapngPacketDirection.Unspecified);
                    written++;

                    // Once, immediately, then every hundred.
                    if (written == 1 || written % 100 == 0)
                        run.Progress?.Report(Inv($"Retrieving… {written:N0} packets"));
                }
                catch (ArgumentException ex)
                {
                    // Stop writing and say where.
                    writeFault = $"frame {frame.Ordinal} could not be written: {ex.Message}";
                }
            }

            _logger.LogDebug("Ciscodump TX: {Command}", dumpCommand);
            result.Log.Add(">>> " + dumpCommand);
            run.Progress?.Report("Retrieving… 0 packets");

            s.Shell.WriteLine(dumpCommand);

            outcome = await s.Reader.ReadLinesAsync(
                s.Shell, line =>
                {
                    lines++;
                    sink.WriteLine(line); // every line is kept; a gap would be undetectable
                    ParsedFrame? frame = parser.Push(line);
                    if (frame != null)
                        Emit(frame);
                },
                CiscoCapturePolicy.DumpIdleTimeout, budget, ct,
                () => control.StopRetrievalRequested).ConfigureAwait(false);

            // Only a dump that ran to the prompt flushes the frame still being
            // assembled.
            if (outcome == ReadLinesOutcome.Completed)
            {
                ParsedFrame? dregs = parser.Complete();
                if (dregs != null)
                    Emit(dregs);
            }

            // The read stopped while the device may still be printing, so the display has to be
            // stopped. Cancelled and TransportGone are left out here.
            if (outcome is ReadLinesOutcome.IdleTimeout or ReadLinesOutcome.BudgetExpired
                or ReadLinesOutcome.Aborted)
            {
                // Stop the display BEFORE anything else is sent on this
                // session (SPEC 6.5).
                await AbortDisplayAsync(run, s, deadline).ConfigureAwait(false);
            }

            bytesWritten = pcapng.BytesWritten;
        }

        string summary = $"<<< {lines} lines, {written} frames, {outcome}"
                         + (parser.Fault is { } summaryFault ? $", fault at line {summaryFault.LineNumber}" : "");
        result.Log.Add(summary);
        _logger.LogInformation("Ciscodump: dump {Summary}", summary);

        // Complete only when the dump ran to the prompt, every line parsed and
        // every frame was written; retrieved only when the frame count also
        // matches the device's.
        bool complete = outcome == ReadLinesOutcome.Completed
                        && parser.Fault is null
                        && writeFault is null;

        // When the device reported no count, nothing can be short. A reported 0 against 3 written
        // frames does count as short.
        var shortOf = expected is { } reported && written != reported;

        TimestampFidelity fidelity = plan.Fidelity;

        if (complete && !shortOf)
        {
            // The raw transcript exists to tell a truncated pull apart from a
            // refused display; the parsed file is the artefact (SPEC 6.6).
            TryDeleteClaimedFile(rawPath);

            return new CaptureRetrieval(
                RetrievalOutcome.Retrieved, method,
                path, written, bytesWritten, fidelity,
                parser.AmbiguousTails > 0
                    ? $"{parser.AmbiguousTails} frame(s) ended on a line whose last tokens may have been ASCII text"
                    : null);
        }

        HexDumpFault? fault = parser.Fault;

        string detail =
            fault is { } f
                ? $"dump line {f.LineNumber} did not parse ({f.Reason}: \"{f.Line.Trim()}\"); the raw dump is saved as {rawPath}"
                : writeFault is { } writeMsg
                    ? $"{writeMsg}; the raw dump is saved as {rawPath}"
                : outcome == ReadLinesOutcome.Aborted
                    ? $"stopped by the operator after {written} frames; the raw dump is saved as {rawPath}"
                : outcome == ReadLinesOutcome.BudgetExpired
                    ? $"the retrieval budget of {budget:mm\\:ss} expired after {written} frames; the raw dump is saved as {rawPath}"
                : outcome == ReadLinesOutcome.IdleTimeout
                    ? $"the device sent nothing for {CiscoCapturePolicy.DumpIdleTimeout.TotalSeconds:F0}s after {written} frames; the raw dump is saved as {rawPath}"
                : outcome is ReadLinesOutcome.Cancelled or ReadLinesOutcome.TransportGone
                    ? $"the session ended after {written} frames; the raw dump is saved as {rawPath}"
                : $"the buffer held {written} of {expected} packets";

        // Every failure keeps the transcript: it is the only record of what the
        // device said and how far the dump got (SPEC 6.6). A dump that merely
        // differs from the device's count does not.
        bool keptRaw = fault is not null
                       || writeFault is not null
                       || outcome is ReadLinesOutcome.Aborted or ReadLinesOutcome.BudgetExpired
                           or ReadLinesOutcome.IdleTimeout or ReadLinesOutcome.Cancelled
                           or ReadLinesOutcome.TransportGone;

        // A count mismatch on a dump that otherwise completed keeps no transcript.
        if (!keptRaw)
            TryDeleteClaimedFile(rawPath);

        // A reply left unread must be drained before the next command, but only
        // while there is a session to drain.
        if (outcome != ReadLinesOutcome.Completed)
            run.NeedsDrain = run.Session?.IsConnected == true;

        return new CaptureRetrieval(
            RetrievalOutcome.Partial, method,
            path, written, bytesWritten,
            fidelity,
            detail);
    }

    // `Ctrl+Shift+6` (ASCII 0x1E) is the IOS session abort (SPEC 3.2). If the
    // prompt does not return after it, the display is ended by disconnecting.
    private async Task AbortDisplayAsync(Run run, Session s, DateTimeOffset deadline)
    {
        try
        {
            s.Shell.WriteRaw(new byte[] { 0x1E });
            run.Result.Log.Add(">>> <Ctrl+Shift+6> (abort display)");
        }
        catch (Exception ex) when (CiscoPromptReader.IsTransportGone(ex))
        {
            return;
        }

        // At least four seconds, or what is left of the retrieval budget if
        // that is longer.
        TimeSpan wait = TimeSpan.FromMilliseconds(
            Math.Max(4000, (deadline - DateTimeOffset.UtcNow).TotalMilliseconds));

        var outcome = await s.Reader.ReadLinesAsync(
            s.Shell,
            _ => { }, // anything the device prints while stopping is discarded
            TimeSpan.FromMilliseconds(4000),
            wait,
            CancellationToken.None,
            null).ConfigureAwait(false);

        if (outcome == ReadLinesOutcome.Completed)
        {
            run.NeedsDrain = false;
            return;
        }

        // Anything but the prompt means the display is still running; more
        // characters would only queue up behind the dump (SPEC 6.5).
        _logger.LogWarning(
            "Ciscodump: the prompt did not return after the abort ({Outcome}); disconnecting the session to end the display", outcome);

        run.Result.Log.Add($"!!! the display did not stop ({outcome}); disconnecting the session");
        // Disconnecting is the only way left to end a display that ignored the abort. Any later
        // teardown step then has to reconnect.
        s.Client.Disconnect();
    }

    // Per-packet timestamps for a buffer dump (SPEC 6.7): absolute device times
    // first, then times relative to the first packet, then the capture's start.
    private async Task<TimestampPlan> ResolveTimestampsAsync(Run run, int? expected, CancellationToken ct)
    {
        Session s = run.Session!;
        CiscodumpResult result = run.Result;

        DateTimeOffset anchor = result.CaptureStartedAt ?? DateTimeOffset.UtcNow;

        // Nothing in the buffer, so nothing to timestamp.
        if (expected == 0)
            return new TimestampPlan(TimestampFidelity.CaptureStartOnly, null, null, "the device reported no packets");

        // Option 1: ask the device for absolute per-packet times. Accepted only
        // when it returned one for every reported packet.
        string detailed = await SendCommandAsync(run, s,
            "show monitor capture TelvoMex_cap buffer detailed | include Arrival Time", ct, (int)CiscoCapturePolicy.RunningConfigBudget.TotalMilliseconds).ConfigureAwait(false);

        if (!LooksLikeCliError(detailed) && s.Reader.EndsAtPrompt(detailed))
        {
            IReadOnlyList<DateTimeOffset> times = ParseArrivalTimes(detailed, out string? zone);

            // A partial list of times would put times on the wrong frames, so the list is used
            // only when its count matches the reported packet count. When the device reported no
            // count, any non-empty list is used.
            if (times.Count > 0 && (expected is null || times.Count == expected))
            {
                // A line with no zone label is treated as UTC, the same as an explicit GMT, UTC or
                // Z.
                if (zone is null or "GMT" or "UTC" or "Z")
                {
                    return new TimestampPlan(
                        TimestampFidelity.DeviceAbsolute, times, null,
                        "each frame carries the device's own Arrival Time (UTC as the device printed it; the device's clock source is not known to TelvoMex)");
                }

                // A zone TelvoMex does not map is not converted with a guessed
                // offset; only the spacing between frames is kept.
                DateTimeOffset first = times[0];

                return new TimestampPlan(
                    TimestampFidelity.RelativeToFirstPacket,
                    times.Select(t => anchor + (t - first)).ToList(),
                    null,
                    $"each frame is the capture-start instant plus the device's own inter-frame spacing (the device printed zone '{zone}', which TelvoMex does not map); every frame is late by at most the delay from start to the first packet, at most the capture duration");
            }
        }
        else if (!s.Reader.EndsAtPrompt(detailed))
        {
            await s.Reader.ReadUntilPromptAsync(s.Shell, TeardownCommandTimeoutMs, ct).ConfigureAwait(false);
        }

        // Option 2: `buffer brief` gives each frame's seconds relative to the
        // first packet, and its length.
        string brief = await SendCommandAsync(run, s,
            "show monitor capture TelvoMex_cap buffer brief", ct, (int)CiscoCapturePolicy.RunningConfigBudget.TotalMilliseconds).ConfigureAwait(false);

        if (!LooksLikeCliError(brief) && s.Reader.EndsAtPrompt(brief))
        {
            (IReadOnlyList<double> relative, IReadOnlyList<int> lengths) = ParseBrief(brief);

            if (relative.Count > 0 && (expected is null || relative.Count == expected))
            {
                var times = relative.Select(r => anchor + TimeSpan.FromSeconds(r)).ToList();

                return new TimestampPlan(
                    TimestampFidelity.RelativeToFirstPacket, times, lengths,
                    "each frame is the capture-start instant plus the seconds `buffer brief` reports relative to the first packet; every frame is late by at most the delay from start to the first packet, at most the capture duration");
            }
        }
        else if (!s.Reader.EndsAtPrompt(brief))
        {
            await s.Reader.ReadUntilPromptAsync(s.Shell, TeardownCommandTimeoutMs, ct).ConfigureAwait(false);
        }

        // Option 3: no device time at all. Every frame carries the instant the
        // capture started; order is preserved.
        return new TimestampPlan(
            TimestampFidelity.CaptureStartOnly, null, null,
            "every frame carries the instant the capture started; order is preserved, spacing is not");
    }

    // `Arrival Time: Jan  3, 2024 15:04:05.123456789 UTC` — from
    // `show monitor capture <name> buffer detailed | include Arrival Time`.
    // The zone label is returned as printed.
    internal static IReadOnlyList<DateTimeOffset> ParseArrivalTimes(string reply, out string? zone)
    {
        zone = null;
        var times = new List<DateTimeOffset>();

        foreach (Match match in ArrivalTime.Matches(reply))
        {
            // The month index is zero-based and -1 when the name is not found, so after the +1 a
            // value of 0 means the month was not recognised.
            int monthNum = Array.IndexOf(CultureInfo.InvariantCulture.DateTimeFormat.AbbreviatedMonthNames, match.Groups[1].Value) + 1;
            if (monthNum == 0)
                continue;

            int day = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
            int year = int.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
            int hour = int.Parse(match.Groups[4].Value, CultureInfo.InvariantCulture);
            int minute = int.Parse(match.Groups[5].Value, CultureInfo.InvariantCulture);
            int second = int.Parse(match.Groups[6].Value, CultureInfo.InvariantCulture);

            string fraction = match.Groups[7].Success ? match.Groups[7].Value : "0";

            // DateTimeOffset ticks are 100ns; anything finer rounds off.
            long ticks = (long)(double.Parse("0." + fraction, CultureInfo.InvariantCulture) * 10_000_000);

            try
            {
                times.Add(new DateTimeOffset(year, monthNum, day, hour, minute, second, TimeSpan.Zero).AddTicks(ticks));
            }
            catch (ArgumentOutOfRangeException)
            {
                continue;
            }

            zone ??= match.Groups[8].Success ? match.Groups[8].Value : null;
        }

        return times;
    }

    // `show monitor capture <name> buffer brief` — one frame per line: the frame
    // number, seconds relative to the first packet, then the rest of the row,
    // from which the frame length is read. A row without one takes length 0.
    internal static (IReadOnlyList<double> Relative, IReadOnlyList<int> Lengths) ParseBrief(string reply)
    {
        var relative = new List<double>();
        var lengths = new List<int>();

        foreach (string line in reply.Split('\n'))
        {
            Match row = BriefLine.Match(line.TrimEnd('\r'));
            if (!row.Success)
                continue;

            // The regex makes this field digits.digits, so the invariant-culture parse cannot fail
            // on it.
            relative.Add(double.Parse(row.Groups[2].Value, CultureInfo.InvariantCulture));

            Match length = BriefLength.Match(row.Groups[3].Value);
            // A length of 0 never trims a frame; Emit trims only with a positive length.
            lengths.Add(length.Success ? int.Parse(length.Groups[1].Value, CultureInfo.InvariantCulture) : 0);
        }

        return (relative, lengths);
    }

    // SPEC 6.7, SCP path. Check the free space on `flash:`, export the buffer
    // there, wait for the file's size to settle, take the device's MD5, pull the
    // file over SCP and verify it, then delete it from the device.
    //
    // Null means nothing was exported and the buffer dump should be used. Once
    // the export exists, a failed pull falls back to dumping the exported file
    // over the session; nothing on the device is deleted unless the pulled copy
    // passed every check.
    private async Task<CaptureRetrieval?> TryExportAndPullAsync(Run run, CancellationToken ct)
    {
        Session s = run.Session!;
        CiscodumpResult result = run.Result;
        CiscodumpConfig config = run.Config;

        int? expected = result.PacketsReportedByDevice;

        string space = await SendCommandAsync(run, s,
            "dir flash: | include bytes free", ct).ConfigureAwait(false);

        Match free = BytesFree.Match(space);

        // A free-space figure that cannot be read does not block the export; only a figure proven
        // too small does.
        if (free.Success
            && long.TryParse(free.Groups[1].Value, out long freeBytes)
            && freeBytes < CiscoCapturePolicy.FlashBytesRequired(config.BufferMb))
        {
            result.Log.Add(
                $"--- flash has {freeBytes} bytes free, fewer than the {CiscoCapturePolicy.FlashBytesRequired(config.BufferMb)} an export needs; using the buffer dump instead");
            return null;
        }

        // The export is named after the run's stamp.
        string fileName = CaptureName + "_" + run.Stamp + ".pcap";
        string flashPath = "flash:" + fileName;
        CiscoCaptureCommands capture = Commands(result.DeviceType, flashPath);

        run.Progress?.Report("Exporting the buffer to flash...");

        // The plain export form first, then the form with an explicit location.
        string export = await SendCommandAsync(run, s,
            capture.Export[0], ct).ConfigureAwait(false);

        string exportExit = export;

        // The second, `export location` form is tried only when the device refuses the plain form.
        if (LooksLikeCliError(exportExit))
        {
            export = await SendCommandAsync(run, s, capture.Export[1], ct).ConfigureAwait(false);
            exportExit = export;
        }

        if (LooksLikeCliError(exportExit))
        {
            result.Log.Add(
                "--- the device refused both export forms; the buffer is intact; using the buffer dump");
            return null;
        }

        // This is recorded before the size is polled, so every later failure path and the manual
        // commands name the file on flash.
        result.ExportedFlashPath = flashPath;

        // Whether the device printed a completion line; the file's size must
        // settle in any case.
        bool completionSeen = export.Contains("Export", StringComparison.OrdinalIgnoreCase)
                              && export.Contains("Success", StringComparison.OrdinalIgnoreCase);

        long? size = null;
        long? previous = null;
        int stableReads = 0;

        DateTimeOffset exportDeadline = DateTimeOffset.UtcNow + CiscoCapturePolicy.ExportBudget(config.BufferMb);

        while (DateTimeOffset.UtcNow < exportDeadline)
        {
            string listing = await SendCommandAsync(run, s,
                $"dir {flashPath}", ct).ConfigureAwait(false);

            size = ParseDirSize(listing, fileName);

            if (size is > 0 && size == previous)
                stableReads++;
            else
                stableReads = 0;

            previous = size;

            // Breaks only once two successive listings report the same non-zero size. For example,
            // reads of 4096, 8192 and 8192 bytes end the wait after the third read, while 0, 0
            // never counts as settled.
            if (stableReads >= 1)
                break;

            await Task.Delay(CiscoCapturePolicy.ExportPollInterval, ct).ConfigureAwait(false);
        }

        if (size is null or 0 || stableReads < 1)
        {
            return LeftOnDevice(
                $"the export to {flashPath} did not produce a stable, non-empty file within {CiscoCapturePolicy.ExportBudget(config.BufferMb):mm\\:ss}" +
                $"{(completionSeen ? "" : " and the device printed no completion line")}; the buffer is gone and {flashPath} is the only copy — nothing was deleted");
        }

        // The device's own MD5, taken for comparison with the pulled file
        // (SPEC 6.7).
        string hash = await SendCommandAsync(run, s,
            "verify /md5 " + flashPath, ct,
            (int)CiscoCapturePolicy.RunningConfigBudget.TotalMilliseconds).ConfigureAwait(false);

        // The reply echoes its own command; the digest is the last token that
        // is nothing but hex.
        MatchCollection digests = Md5Digest.Matches(hash);
        // The reply echoes the path and may contain other hex, so the last 32-digit hex token is
        // taken as the digest.
        string? deviceMd5 = digests.Count > 0 ? digests[^1].Groups[1].Value.ToLowerInvariant() : null;

        run.Progress?.Report("Pulling " + flashPath + " over SCP...");

        Exception? pullError = null;
        long pulled = 0;

        FileStream? localStream = null;
        string? localPath = null;

        // The local file is created new and owner-only before anything is
        // downloaded into it.
        try
        {
            (localStream, localPath) = SecureFileHelper.CreateNewOwnerOnly(
                config.OutputDirectory, CaptureName, run.StampTime, ".pcap");
        }
        catch (Exception pullCreateError) when (pullCreateError is IOException or UnauthorizedAccessException)
        {
            pullError = pullCreateError;
            result.Log.Add("--- no local file could be created for the SCP pull: " + pullCreateError.Message);
        }

        // Each attempt starts from an empty file, so an earlier attempt's
        // partial bytes are never carried into a later one.
        if (localStream is not null)
        {
            await using var _ = localStream.ConfigureAwait(false);

            // The same file is tried under three path spellings, because devices differ in which
            // form their SCP server accepts.
            foreach (string remote in new[] { flashPath, "flash:/" + fileName, fileName })
            {
                try
                {
                    // The file is truncated to empty before each attempt, as the comment above
                    // requires.
                    localStream.SetLength(0);
                    localStream.Position = 0;

                    pulled = await _transfer.DownloadAsync(
                        run.DeviceAddress, config.Port, config.Username, config.Password,
                        remote, localStream, ct).ConfigureAwait(false);

                    await localStream.FlushAsync(ct).ConfigureAwait(false);
                    pullError = null;
                    result.Log.Add($"--- pulled {remote} ({pulled} bytes) over SCP");
                    break;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is not a pull failure. It propagates rather than falling
                    // through to a dump over the session.
                    throw;
                }
                catch (Exception failure)
                {
                    pullError = failure;
                    result.Log.Add($"--- SCP pull of {remote} failed: {failure.Message}");
                }
            }
        }

        if (pullError is not null)
        {
            // The local file goes with the failed attempt.
            if (localPath is not null)
                TryDeleteClaimedFile(localPath);

            _logger.LogWarning(
                pullError, "Ciscodump: SCP pull failed after an accepted export; dumping the flash file over the session instead");

            CaptureRetrieval dumped = await RetrieveByDumpAsync(
                    run, "show monitor capture file " + flashPath + " dump", RetrievalMethod.DeviceFileDump,
                    DateTimeOffset.UtcNow + CiscoCapturePolicy.RetrievalBudget(config.BufferMb), // a dump costs its own device time
                    ct)
                .ConfigureAwait(false);

            if (dumped.Outcome == RetrievalOutcome.Retrieved)
            {
                return dumped with
                {
                    Detail = $"the SCP pull failed ({pullError.Message}); the file was read with `show monitor capture file … dump` instead, and {flashPath} remains on the device — delete it when you no longer need it",
                };
            }

            // A partial dump with frames in it is still returned as Partial, and the full export
            // on flash is named next to it.
            if (dumped.PacketsWritten is > 0)
            {
                return dumped with
                {
                    Detail = dumped.Detail + "; " + flashPath + " remains on the device with the full export",
                };
            }

            return LeftOnDevice($"the SCP pull failed ({pullError.Message}) and the file could not be read over the session ({dumped.Detail}); the buffer is gone and {flashPath} is the only copy — nothing was deleted");
        }

        // The digest and the record count are taken from the pulled file itself.
        var checks = new List<string>();

        string localMd5;
        PcapRecordCount decoded;

        await using (var verify = File.OpenRead(localPath!))
        {
            byte[] local = await System.Security.Cryptography.MD5.HashDataAsync(verify, ct).ConfigureAwait(false);
            localMd5 = Convert.ToHexString(local).ToLowerInvariant();

            verify.Position = 0;
            // The stream is rewound after hashing so the record count reads the same bytes from
            // the start.
            decoded = PcapRecordCounter.Count(verify);
        }

        if (deviceMd5 is null)
            checks.Add("the device printed no MD5 to compare against");
        else if (!deviceMd5.Equals(localMd5, StringComparison.Ordinal))
            checks.Add($"MD5 mismatch (device {deviceMd5}, local {localMd5})");

        // A file nothing decodes as pcap/pcapng is not evidence (SPEC 6.7).
        if (!decoded.IsAvailable)
            checks.Add("the pulled file is not well-formed libpcap/pcapng (" + decoded.Detail + ")");
        else if (expected is { } count && decoded.Count != count)
            checks.Add($"the pulled file holds {decoded.Count} records but the device reported {count} packets");

        if (checks.Count > 0)
        {
            string mismatch = string.Join("; ", checks)
                              + "; " + flashPath + " was kept on the device";

            return new CaptureRetrieval(
                RetrievalOutcome.Partial, RetrievalMethod.DeviceExportScp,
                localPath!, decoded.Count, pulled, TimestampFidelity.DeviceAbsolute, mismatch);
        }

        // Deletion is the last step and only on the matching path (SPEC 6.7),
        // and never of a file outside TelvoMex's own export names.
        if (!flashPath.StartsWith("flash:TelvoMex_cap_", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("refusing to delete " + flashPath + ": not a TelvoMex export");
        }

        string delete = await SendCommandAsync(run, s,
            "delete /force " + flashPath, ct).ConfigureAwait(false);

        // A refused delete does not turn a proven pull into a failure, but the
        // file left behind is named. `ExportedFlashPath` is cleared only when
        // the file is gone.
        string? note = LooksLikeCliError(delete)
            ? flashPath + " could not be deleted from the device: delete it by hand"
            : null;

        // A refused delete leaves the path set, so the teardown's manual commands still name the
        // file.
        if (note == null)
            result.ExportedFlashPath = null;

        return new CaptureRetrieval(
            RetrievalOutcome.Retrieved, RetrievalMethod.DeviceExportScp,
            localPath!, decoded.Count, pulled, TimestampFidelity.DeviceAbsolute, note);
    }

    // `dir flash:` echoes its own command, which can itself carry the filename, so
    // the size is the third column of the matching listing line.
    internal static long? ParseDirSize(string listing, string fileName)
    {
        foreach (string raw in listing.Split('\n'))
        {
            string line = raw.TrimEnd('\r');

            // The command echo line contains the filename too, and is skipped here.
            if (!line.Contains(fileName, StringComparison.Ordinal) || line.TrimStart().StartsWith("dir ", StringComparison.Ordinal))
                continue;

            // Example line: "  12  -rw-  40960  <date>  name" yields 40960, the third column.
            Match m = Regex.Match(line, @"^\s*\d+\s+\S+\s+(\d+)\s");
            if (m.Success && long.TryParse(m.Groups[1].Value, out long bytes))
                return bytes;
        }

        return null;
    }

    // Best effort only: removes a file this run created.
    private static void TryDeleteClaimedFile(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            // A delete failure on top of the caller's own error helps nobody.
        }
    }

    // SSH's RunCommand has no timeout of its own, so a command the device never
    // answers would stall this wait forever.
    internal static Task<string> RunCommandWithTimeoutAsync(
        SshClient client, string command, CancellationToken ct)
    {
        // RunCommand blocks, so it runs on the pool where the timeout wrapper can give up waiting
        // on it.
        Task<string> run = Task.Run(() =>
        {
            using SshCommand ssh = client.RunCommand(command);
            // A null result becomes an empty string.
            return ssh.Result ?? string.Empty;
        }, ct);

        return run.WithTimeoutAsync(SshCommandTimeout, ct);
    }

    // ------------------------------------------------------------------
    // Capture command policy
    //
    // What may and may not be sent to a device is decided in one place, so that
    // a refusal can name exactly what was declined and why (SPEC 6.6).
    // ------------------------------------------------------------------

    // Device family from the banner line of `show version`. Anything not
    // recognised stays Unknown.
    internal static CiscoDeviceType DetectDeviceType(string versionOutput)
    {
        static bool Opens(string line, string prefix) =>
            line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);

        string? header = VersionBlockHeader(versionOutput);
        if (header == null)
            return CiscoDeviceType.Unknown;

        if (Opens(header, "Cisco Adaptive Security Appliance Software"))
            return CiscoDeviceType.Asa;

        // "Cisco IOS Software, IOS-XE Software" must not fall into IosClassic,
        // so the XR and XE banners are checked before the bare stem.
        if (Opens(header, "Cisco IOS XR Software"))
            return CiscoDeviceType.IosXr;

        if (Opens(header, "Cisco IOS XE Software") || Opens(header, "Cisco IOS-XE Software")
            || Opens(header, "Cisco IOS Software, IOS-XE Software"))
            return CiscoDeviceType.IosXe;

        if (Opens(header, "Cisco Nexus Operating System (NX-OS) Software"))
            return CiscoDeviceType.NxOs;

        if (Opens(header, "Cisco IOS Software"))
            return CiscoDeviceType.IosClassic;

        return CiscoDeviceType.Unknown;
    }

    // The version block's banner line (SPEC 3.6): the first non-empty line that
    // is neither the command echo nor a timestamp line.
    internal static string? VersionBlockHeader(string versionOutput)
    {
        if (string.IsNullOrEmpty(versionOutput))
            return null;

        foreach (string raw in versionOutput.Split('\n'))
        {
            string line = raw.Trim();

            if (line.Length == 0)
                continue;

            // The echo is recognised by its trailing text, which also covers a prompt printed in
            // front of it.
            if (line.EndsWith("show version", StringComparison.OrdinalIgnoreCase))
                continue;

            if (XrTimestampLine.IsMatch(line))
                continue;

            return line;
        }

        return null;
    }

    // The refusal text for a device whose capture command set cannot be verified
    // on hardware, or null when this tool has one. No command is sent (SPEC 6.6).
    internal static string? CaptureRefusal(CiscoDeviceType type) => type switch
    {
        CiscoDeviceType.IosXe =>
            null,

        CiscoDeviceType.IosClassic =>
            "Capture retrieval is not implemented for IOS Classic in this release (its `show monitor capture buffer … dump` format is unverified on hardware). No capture commands were sent.",

        CiscoDeviceType.Asa =>
            "Capture retrieval is not implemented for ASA in this release (its `show capture … dump` format is unverified on hardware). No capture commands were sent.",

        CiscoDeviceType.IosXr =>
            "Embedded Packet Capture on IOS-XR is not supported by this tool. No capture commands were sent.",

        CiscoDeviceType.NxOs =>
            "Embedded Packet Capture on NX-OS is not supported by this tool (NX-OS captures with ethanalyzer). No capture commands were sent.",

        CiscoDeviceType.Unknown =>
            "Could not identify the device family from 'show version'. No capture commands were sent.",

        _ =>
            $"No capture command set exists for device type {type}. No capture commands were sent.",
    };

    internal static CiscoCaptureCommands Commands(CiscoDeviceType type)
        => Commands(type, DefaultExportFlashPath);

    internal static CiscoCaptureCommands Commands(CiscoDeviceType type, string exportFlashPath)
        => type == CiscoDeviceType.IosXe
            ? new CiscoCaptureCommands(
                [
                    "monitor capture TelvoMex_cap stop",
                    "show monitor capture TelvoMex_cap capture-statistics",
                ],
                [
                    "show monitor capture TelvoMex_cap buffer detailed | include Arrival Time",
                    "show monitor capture TelvoMex_cap buffer brief",
                    "show monitor capture TelvoMex_cap buffer dump",
                ],
                [
                    "monitor capture TelvoMex_cap export " + exportFlashPath,
                    "monitor capture TelvoMex_cap export location " + exportFlashPath,
                ],
                ["no monitor capture TelvoMex_cap"])
            : CiscoCaptureCommands.None;

    // Whether a device reply is something IOS said, rather than something it did.
    // Covers invalid, incomplete and ambiguous command errors plus authorization
    // refusals.
    internal static bool LooksLikeCliError(string response) =>
        response.Contains("% Invalid", StringComparison.OrdinalIgnoreCase) ||
        response.Contains("% Incomplete", StringComparison.OrdinalIgnoreCase) ||
        response.Contains("% Ambiguous", StringComparison.OrdinalIgnoreCase) ||
        response.Contains("Permission denied", StringComparison.OrdinalIgnoreCase) ||
        response.Contains("Command authorization failed", StringComparison.OrdinalIgnoreCase) ||
        response.Contains("Authorization failed", StringComparison.OrdinalIgnoreCase);

    internal static int? ParseReportedPackets(string reply)
    {
        Match m = PacketsReceived.Match(reply);
        if (!m.Success || !int.TryParse(m.Groups[1].Value, out int count))
            return null;

        return count;
    }

    internal static int? ParseDroppedPackets(string reply)
    {
        Match m = PacketsDropped.Match(reply);
        if (!m.Success || !int.TryParse(m.Groups[1].Value, out int count))
            return null;

        return count;
    }

    // Every command the engine sends goes through here. The command and the
    // reply are logged; `enable` and anything that may be answered with a
    // password are logged redacted. When `tolerateTransportLoss` is set, a
    // dead transport yields an empty reply instead of an exception.
    private async Task<string> SendCommandAsync(
        Run run,
        Session s,
        string command,
        CancellationToken ct,
        int timeoutMs = CommandTimeoutMs,
        bool expectPassword = false,
        bool tolerateTransportLoss = false)
    {
        // Anything sent as `enable` or expecting a password is never written to logs.
        bool redact = expectPassword || command.Equals("enable", StringComparison.OrdinalIgnoreCase);
        string logSafe = redact ? "***REDACTED***" : command;

        _logger.LogDebug("Ciscodump TX: {Command}", logSafe);
        run.Result.Log.Add(">>> " + logSafe);

        string reply;

        try
        {
            s.Shell.WriteLine(command);
            reply = await s.Reader
                .ReadUntilPromptAsync(s.Shell, timeoutMs, ct, expectPassword).ConfigureAwait(false);
        }
        catch (Exception ex) when (tolerateTransportLoss && CiscoPromptReader.IsTransportGone(ex))
        {
            _logger.LogDebug(ex, "Ciscodump: transport gone while sending {Command}", logSafe);
            reply = string.Empty;
        }

        // A reply cut short by cancellation must be drained before the next command.
        if (ct.IsCancellationRequested && !s.Reader.EndsAtPrompt(reply))
            run.NeedsDrain = true;

        _logger.LogDebug("Ciscodump RX: {Response}",
            reply.Length > 200 ? reply.Substring(0, 200) + "..." : reply);
        run.Result.Log.Add(reply.Length > 500 ? reply.Substring(0, 500) + "..." : reply);

        return reply;
    }

    private static string Inv(FormattableString s) => s.ToString(CultureInfo.InvariantCulture);

    // A retrieval that leaves the exported file on the device as the only copy.
    internal static CaptureRetrieval LeftOnDevice(string detail) =>
        new(RetrievalOutcome.LeftOnDevice, RetrievalMethod.DeviceExportScp, null, 0, 0,
            TimestampFidelity.DeviceAbsolute, detail);

    // `Packets received - N` and `Packets dropped - N` in capture-statistics output.
    private static readonly Regex PacketsReceived = new(
        @"^\s*Packets received\s*-\s*(\d+)", RegexOptions.Multiline | RegexOptions.Compiled);
    private static readonly Regex PacketsDropped = new(
        @"^\s*Packets dropped\s*-\s*(\d+)", RegexOptions.Multiline | RegexOptions.Compiled);

    // `show monitor capture TelvoMex_cap` prints `Status : Inactive` (SPEC 6.6).
    private static readonly Regex CaptureStatus = new(
        @"^\s*Status\s*:\s*(\w+)", RegexOptions.Multiline | RegexOptions.Compiled);

    internal static readonly TimeSpan TeardownBudget = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan SshCommandTimeout = TimeSpan.FromSeconds(20);

    private static readonly Regex XrTimestampLine =
        new(@"^[A-Z][a-z]{2} [A-Z][a-z]{2} +\d{1,2} \d{2}:\d{2}:\d{2}(\.\d+)? [A-Za-z]{1,5}$",
            RegexOptions.Compiled);

    // The digest is taken as a 32-digit hex token in either case and
    // lowercased by the caller.
    private static readonly Regex Md5Digest = new(
        @"\b([0-9A-Fa-f]{32})\b", RegexOptions.Compiled);

    // `N bytes free`, from the tail of a `dir flash:` listing.
    private static readonly Regex BytesFree = new(
        @"(\d+)\s+bytes\s+free", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // `Arrival Time: Jan  3, 2024 15:04:05.123456789 UTC` (SPEC 6.7). The day
    // is space-padded, so `\s+` is not redundant.
    private static readonly Regex ArrivalTime = new(
        @"Arrival Time:\s+([A-Z][a-z]{2})\s+(\d{1,2}),\s+(\d{4})\s+(\d{2}):(\d{2}):(\d{2})(?:\.(\d+))?[ \t]*(\S+)?",
        RegexOptions.Compiled);

    // One frame of `show monitor capture <name> buffer brief` (SPEC 6.7): the
    // frame number, seconds relative to the first packet, and the rest of the row.
    internal static readonly Regex BriefLine = new(
        @"^\s*(\d+)\s+(\d+\.\d+)\s+(.*)$",
        RegexOptions.Compiled);

    // The frame length in the rest of a `buffer brief` row: the third token
    // after `->`.
    internal static readonly Regex BriefLength = new(
        @"->\s*\S+\s+\S+\s+(\d+)\b",
        RegexOptions.Compiled);

    // One session's connection, shell and prompt reader.
    //
    // There is no "is the session closed?" flag: IsConnected asks the
    // connection itself (SPEC 11.13).
    private sealed class Session
    {
        public Session(ICiscoSession client, ICiscoShell shell)
        {
            Client = client;
            Shell = shell;
            Reader = new CiscoPromptReader();
        }

        public ICiscoSession Client { get; }
        public ICiscoShell Shell { get; }
        public CiscoPromptReader Reader { get; }

        public bool IsConnected => Client.IsConnected;

        public void Dispose()
        {
            // Each dispose is guarded so that a dead transport cannot stop the
            // other cleanup.
            try { Shell.Dispose(); } catch { }
            try { Client.Dispose(); } catch { }
        }
    }

    // State for a single capture run, so that stop/retrieve/remove can be tried
    // exactly once and reported individually (SPEC 6.9).
    private sealed class Run
    {
        public Run(
            CiscodumpConfig config,
            CiscodumpResult result,
            CiscodumpRunControl control,
            IProgress<string>? progress)
        {
            Config = config;
            Result = result;
            Control = control;
            Progress = progress;

            // Replaced by the address that actually connected (SPEC 11.13).
            DeviceAddress = "";

            // One stamp per run, taken before anything connects, so that all
            // files the run writes carry the same time.
            StampTime = DateTime.Now;
        }

        public CiscodumpConfig Config { get; }
        public CiscodumpResult Result { get; }
        public CiscodumpRunControl Control { get; }
        public IProgress<string>? Progress { get; }

        public Session? Session { get; set; }
        public bool Reconnected { get; set; }

        // The address that actually connected; a reconnect uses this and never a
        // second resolution of the hostname (SPEC 11.13).
        public string DeviceAddress { get; set; }

        public bool ScpDetected { get; set; }

        // Retrieval runs once per run (SPEC 6.7).
        public bool RetrievalStarted { get; set; }

        // A display must be drained before anything else is sent on its session.
        public bool NeedsDrain { get; set; }
        public DateTime StampTime { get; }

        public string Stamp => StampTime.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);

        // The remote-state record for this capture (SPEC 6.9), held from before
        // the capture is configured; Finish disposes it.
        public RemoteStateEntry? Entry { get; set; }
    }

    // How a dump's frames are timestamped, and what those times may be believed
    // to mean (SPEC 6.7). `PerFrame == null` means no per-frame device time was
    // available.
    private sealed record TimestampPlan(
        TimestampFidelity Fidelity,
        IReadOnlyList<DateTimeOffset>? PerFrame,
        IReadOnlyList<int>? Lengths,
        string Description);
}
