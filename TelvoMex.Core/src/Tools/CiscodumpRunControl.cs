namespace TelvoMex.Core.Tools;

/// <summary>
/// Lets the UI tell a <c>ciscodump</c> run whether to carry on, stop retrieving and
/// save what already came back, or throw everything away.
///
/// The stop is cooperative (DEC-051): <see cref="RequestStop"/> cancels the shell and
/// on-switch work the run is doing (<c>monitor capture … limit</c>, reading the file)
/// while leaving ordinary switch commands alone, and the orchestrator then performs its
/// existing teardown — <c>undebug</c>, <c>no monitor capture</c>, unconfigure — with the
/// frame loss counters kept for the session close, then closes the SSH session and
/// deletes the capture file. <see cref="Discard"/> additionally refuses the completed
/// result, so the caller keeps nothing; it also interrupts whatever wait is still in
/// flight (a monitor limit that lost its termination event), since a discard cannot wait
/// for one.
///
/// Retrieval is the defining phase. A capture write that faulted or overflowed on the
/// switch makes its event count stall, and <c>dir</c> of that file is how the run notices;
/// once that has happened (<see cref="Phase"/> is <see cref="CiscodumpPhase.Retrieving"/>)
/// the file is being pulled down, and stopping then means "keep what I have" — the pull
/// cannot proceed from a partial file, so it completes with what is on disk.
/// </summary>
public sealed class CiscodumpRunControl
{
    /// <summary>
    /// Guards the phase and the three request flags, so each property reads a consistent value and
    /// RequestStop acts on the phase it tested.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// RequestStop, RequestStopCapture and Discard all use this one source. It is never reset, so
    /// once any of them cancels, the token stays cancelled for the rest of the run.
    /// </summary>
    private readonly CancellationTokenSource _stopCapture = new();
    private CiscodumpPhase _phase;
    private bool _stopRetrievalRequested;
    private bool _discardRequested;
    private bool _retrieved;

    /// <summary>
    /// Raised when the run moves to a new <see cref="CiscodumpPhase"/>. The orchestrator
    /// calls this from the worker thread driving the run, so a listener that starts work
    /// (a progress timer, say) is off the UI thread.
    /// </summary>
    public event Action<CiscodumpPhase>? PhaseChanged;

    /// <summary>Where the run is, as the orchestrator began it.</summary>
    public CiscodumpPhase Phase { get { lock (_gate) return _phase; } }

    /// <summary>
    /// Whether the switch was switched to capture at any point in this run — that is what
    /// the stop has to undo. Retrieval of data already captured does not count: a run that
    /// only pulled a dump has nothing to tear down and can be simply abandoned.
    /// </summary>
    public bool CaptureStarted { get; internal set; }

    /// <summary>
    /// The switch's own count of the packets it has captured into a file, as last reported
    /// by <c>dir</c>, and is <c>0</c> when the switch faulted or overflowed and wrote
    /// nothing (the <c>nothing-captured-on-overflow.txt</c> example) — or <c>null</c> while
    /// no report has been read. The session screen reads this for its capture summary.
    /// </summary>
    public int? LastReportedPackets { get; internal set; }

    /// <summary>
    /// True once the capture should be stopped — the provider's signal to the active
    /// <c>userOperation</c>. The session close does not watch this, so closing a fresh
    /// session still finishes.
    /// </summary>
    public bool StopCaptureRequested => _stopCapture.IsCancellationRequested;

    /// <summary>
    /// A stop was asked for while retrieval was underway, so what has been retrieved is
    /// what the persisted dump is made of.
    /// </summary>
    public bool StopRetrievalRequested { get { lock (_gate) return _stopRetrievalRequested; } }

    /// <summary>The caller will discard the result; nothing should be kept or displayed.</summary>
    public bool DiscardRequested { get { lock (_gate) return _discardRequested; } }

    /// <summary>
    /// The completed result has been handed back to the caller as usable data. Once this
    /// is set, cancellation must not discard the result or turn it into an upload failure:
    /// the caller is already committing or persisting what was returned.
    /// </summary>
    public bool Retrieved { get { lock (_gate) return _retrieved; } }

    internal CancellationToken StopCaptureToken => _stopCapture.Token;

    /// <summary>
    /// True while the switch holds un-retrieved capture data: a monitor capture has loaded
    /// the file ("Capture file opened") — or may have, if the start was cancelled before
    /// the switch reported back — and has not yet been fully retrieved, and the user has
    /// not discarded the result.
    /// The confirmation gate (DEC-070) reads this through the app shell's run predicate:
    /// while it holds, a new confirmed action would collide with the held monitor capture
    /// on the switch, so starting one is refused until the user stops or lets retrieval
    /// finish. It ends with the terminal notifications (DEC-072): a completed retrieval
    /// (the orchestrator resolves the terminal channel before the best-effort file
    /// deletion) or a discard.
    /// </summary>
    public bool HoldsUnretrievedData
    {
        get
        {
            lock (_gate)
            {
                // A null packet count counts as possibly holding data, because a start cancelled
                // before dir reported may still have loaded the file. A reported 0 means nothing
                // was written. So Capturing with no report yet holds, while Retrieving after dir
                // said 0 does not.
                return CaptureStarted
                    && _phase is not (CiscodumpPhase.Finished or CiscodumpPhase.Starting)
                    && LastReportedPackets is null or > 0
                    && !_discardRequested
                    && !_retrieved;
            }
        }
    }

    /// <summary>
    /// Stop the ongoing operation: a capture still in progress is stopped (its attached
    /// frames survive); once file retrieval has started, the retrieval completes with
    /// whatever has been read so far.
    /// </summary>
    public void RequestStop()
    {
        // The phase test and the flag write share the lock. A stop that races
        // EnterPhase(Retrieving) either sees the old phase and only cancels, or sees Retrieving
        // and keeps what came down.
        lock (_gate)
        {
            // During retrieval the intent is to keep what has come down, not to discard
            // it — even if the run has not reached its terminal notification yet.
            if (_phase == CiscodumpPhase.Retrieving) _stopRetrievalRequested = true;
        }

        // This cancels after the lock is released, because Cancel runs the token's registered
        // callbacks synchronously and they should not run while _gate is held.
        SafeCancel();
    }

    /// <summary>
    /// Stop the capture: cancel the switch's <c>userOperation</c> so the oversized
    /// hex-dump job exits at the capture file's configured limit, then complete retrieval
    /// with whatever is on the switch (DEC-051). No-op once retrieval is underway.
    /// </summary>
    public void RequestStopCapture()
    {
        bool capturePhase;
        lock (_gate)
        {
            // Retrieving and Finished are left out, so once the file is being pulled this method
            // cancels nothing. Only RequestStop or Discard interrupt retrieval.
            capturePhase = _phase is CiscodumpPhase.Capturing or CiscodumpPhase.Connecting or CiscodumpPhase.Starting;
        }

        if (capturePhase)
        {
            SafeCancel();
        }
    }

    /// <summary>The result has been returned; later cancellation must not overturn that fact.</summary>
    internal void MarkRetrieved()
    {
        // This is one-way and nothing clears it, so Retrieved stays true and HoldsUnretrievedData
        // stays false for the rest of this instance.
        lock (_gate) _retrieved = true;
    }

    /// <summary>
    /// Discard the result: nothing is persisted, uploaded into the session, committed, or
    /// displayed, and the tools directory is reset as if the run had never happened.
    /// </summary>
    public void Discard()
    {
        lock (_gate)
        {
            // Unlike RequestStop, this sets the retrieval flag in every phase, not only during
            // Retrieving.
            _discardRequested = true;
            _stopRetrievalRequested = true;
        }

        SafeCancel();
    }

    /// <summary>
    /// There is no equality check, so entering the current phase again still raises PhaseChanged.
    /// </summary>
    internal void EnterPhase(CiscodumpPhase phase)
    {
        lock (_gate) _phase = phase;
        // This is raised after the lock is released, so handlers run without _gate held. An
        // exception thrown by a handler propagates to the caller of EnterPhase.
        PhaseChanged?.Invoke(phase);
    }

    private void SafeCancel()
    {
        try
        {
            // Cancelling an already-cancelled source does nothing, so stop, stop-capture and
            // discard may be called in any order and more than once.
            _stopCapture.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // The run has already finished and disposed the source; nothing left to stop.
        }
    }
}
