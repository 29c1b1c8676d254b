using System.Security.Cryptography;

namespace TelvoMex.Core.Tools;

/// <summary>
/// Outcome of one remote capture run. Success needs both no Error and a Retrieved outcome, so a run
/// that finished but lost or corrupted the file still reports failure.
/// </summary>
public sealed class CiscodumpResult
{
    /// <summary>
    /// Set from the router so callers can tell which device family produced these values.
    /// </summary>
    public CiscoDeviceType DeviceType { get; set; }
    public TimeSpan Duration { get; set; }
    public string? Error { get; set; }

    /// <summary>
    /// True only when the command completed end-to-end <em>and</em> the capture
    /// came back local and intact.
    /// </summary>
    public bool Success => Error is null && Retrieval.Outcome == RetrievalOutcome.Retrieved;

    /// <summary>
    /// Packet counts the device reports for the capture (Pkts In/Drop).
    /// </summary>
    public int? PacketsReportedByDevice { get; set; }
    /// <summary>
    /// Null means the device gave no count, which is distinct from a reported zero.
    /// </summary>
    public int? PacketsDroppedByDevice { get; set; }
    public string? DeviceVersionLine { get; set; }
    /// <summary>
    /// Created once per result and never replaced, so callers append to it rather than assign.
    /// </summary>
    public List<string> Log { get; } = [];

    /// <summary>
    /// The device prompt learned during the run.
    /// </summary>
    public string? LearnedPrompt { get; set; }

    /// <summary>
    /// The instant the capture was started, in the PC clock. Null if the capture
    /// was never configured.
    /// </summary>
    public DateTimeOffset? CaptureStartedAt { get; set; }

    /// <summary>
    /// The capture was configured on the device.
    /// </summary>
    public bool CaptureConfigured { get; set; }

    /// <summary>
    /// The capture was started on the device.
    /// </summary>
    public bool CaptureStarted { get; set; }

    /// <summary>
    /// Provenance of the files we pull back.
    /// </summary>
    public CaptureRetrieval Retrieval { get; set; } = CaptureRetrieval.NotAttempted;

    /// <summary>
    /// Reversal commands handed to the operator, one command per line.
    /// </summary>
    public IReadOnlyList<string> ManualCleanupCommands { get; set; } = Array.Empty<string>();

    /// <summary>
    /// TeardownSucceeded is meaningful only when TeardownAttempted is true; an unattempted teardown
    /// leaves both false.
    /// </summary>
    public bool TeardownAttempted { get; set; }
    public bool TeardownSucceeded { get; set; }

    /// <summary>
    /// The capture command was applied but neither the stop command nor a removal
    /// succeeded, so it is still live on the device.
    /// </summary>
    public bool CaptureLeftOnDevice { get; set; }

    /// <summary>Set when the .pcap was exported to the device flash drive.</summary>
    public string? ExportedFlashPath { get; set; }

    /// <summary>Set when export/teardown partially failed but the run is still usable.</summary>
    public string? TeardownWarning { get; set; }
}
