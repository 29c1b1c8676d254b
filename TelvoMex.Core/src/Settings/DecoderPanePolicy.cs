namespace TelvoMex.Core.Settings;

/// <summary>
/// Shared lower-bound and clamping policy for the resizable packet-decode pane.
/// </summary>
public static class DecoderPanePolicy
{
    /// <summary>
    /// Minimum width of the decode pane.
    /// </summary>
    public const double MinDecoderPaneWidth = 240.0;

    /// <summary>
    /// Minimum width of the packet-list pane.
    /// </summary>
    public const double MinPacketListWidth = 320.0;

    /// <summary>
    /// Maximum width the persisted decode-pane setting accepts.
    /// </summary>
    public const double MaxDecoderPaneWidth = 4000.0;

    /// <summary>
    /// Default persisted L2 Inspection decode-pane width.
    /// </summary>
    public const double DefaultL2InspectorDecoderPaneWidth = 380.0;

    /// <summary>
    /// Default persisted Multicast Diagnostics decode-pane width.
    /// </summary>
    public const double DefaultMulticastDecoderPaneWidth = 350.0;

    /// <summary>
    /// Clamps a requested pane width into the supported range, falling back to the provided
    /// surface-specific value for non-finite inputs.
    /// </summary>
    /// <param name="requested">Requested width in logical pixels.</param>
    /// <param name="fallback">Default used when <paramref name="requested"/> is NaN or infinite.</param>
    public static double Clamp(double requested, double fallback)
    {
        // A non-finite request uses the fallback. If the fallback is also non-finite, the minimum
        // width is used. For example, Clamp(NaN, 380) gives 380 and Clamp(NaN, NaN) gives 240.
        var finiteRequested = double.IsFinite(requested) ? requested :
            double.IsFinite(fallback) ? fallback : MinDecoderPaneWidth;
        // The width is bounded to 240–4000, and a finite fallback is bounded too. For example,
        // Clamp(100, 380) gives 240 and Clamp(5000, 380) gives 4000.
        return Math.Clamp(finiteRequested, MinDecoderPaneWidth, MaxDecoderPaneWidth);
    }
}
