using System.Text;

namespace TelvoMex.Core.Discovery;

/// <summary>
/// What a capture is LISTENING for, stated plainly — the interface it chose, why that one, and
/// whether its filter was actually applied.
/// </summary>
/// <remarks>
/// Without this a user who sees nothing cannot tell a switch that sends nothing from a bench
/// that is listening on the wrong port. Many adapters are real but unplugged — Wi-Fi on a wired
/// desk, a virtual adapter, a dock Ethernet — so "the default interface" is routinely the wrong
/// wire, and a wrong default that fails silently is the specific hazard this exists to prevent.
/// 
/// A sibling of <see cref="L2CaptureCounters"/>: both report this window's own behaviour under
/// saturation, and neither belongs on <see cref="L2FrameProjection"/>, which is a pure selection.
/// </remarks>
public sealed record L2CaptureStatus
{
    public required string DeviceName { get; init; }
    public required string DeviceDescription { get; init; }

    /// <summary>
    /// Why this device was chosen — stated rather than left to the user to discover the hard
    /// way. Empty when the caller chose automatically and has nothing further to say.
    /// </summary>
    public required string DeviceSelectionExplanation { get; init; }

    /// <summary>
    /// The BPF filter actually installed, or the empty string meaning no filter, which captures
    /// everything. Recorded so a bench that widened itself is detectable.
    /// </summary>
    public required string Filter { get; init; }

    /// <summary>
    /// True when the capture filter is actually installed on the device. A refused filter does
    /// not end the capture, and this record is the report of what was being listened for, so
    /// the refusal has to be reportable here.
    /// </summary>
    public required bool FilterApplied { get; init; }

    /// <summary>The reason a requested filter was refused, when <see cref="FilterApplied"/> is false.</summary>
    public string? FilterError { get; init; }

    /// <summary>
    /// Single-line form for a catalogue record or status line, because a reader of it is
    /// typically NOT the person who was at the screen.
    /// </summary>
    public string Describe()
    {
        var sb = new StringBuilder();
        // The line shows the description, not DeviceName, because it is meant for a reader.
        sb.Append("Capturing on ").Append(DeviceDescription);

        // Both null and empty skip the parenthetical, so automatic selection adds nothing and the
        // output never ends in "()".
        if (!string.IsNullOrEmpty(DeviceSelectionExplanation))
            sb.Append(" (").Append(DeviceSelectionExplanation).Append(')');

        // Only the abnormal case is stated; an applied filter adds nothing. The fallback text
        // keeps the parentheses from ever being empty when no reason was recorded.
        if (!FilterApplied)
            sb.Append(" — capture filter REFUSED (").Append(FilterError ?? "no reason given")
              .Append("), so every frame on this port is being decoded, not just L2 control traffic");

        return sb.ToString();
    }
}
