/*
 * Holds immutable display defaults: theme and palette as strings, visibility flags for panels and
 * overlays, and decoder pane widths.
 */
namespace TelvoMex.Core.Settings
{
    public sealed record DisplaySettings
    {
        public string Theme { get; init; } = "System";

        public string ColorPalette { get; init; } = "Standard";

        /// <summary>
        /// The sidebar flag has no initializer, so it is the only visibility flag that defaults to
        /// false.
        /// </summary>
        public bool ShowSidebar { get; init; }

        public bool ShowSparklines { get; init; } = true;

        public bool ShowDeltaLatency { get; init; } = true;

        public bool ShowNodeLinkLoss { get; init; } = true;

        public bool ShowDetailPanel { get; init; } = true;

        public bool ShowSwimLanes { get; init; } = true;

        public bool ShowInactivePaths { get; init; } = true;

        /// <summary>
        /// Both pane widths come from DecoderPanePolicy constants, so a record built without
        /// overrides matches that policy.
        /// </summary>
        public double L2InspectorDecoderPaneWidth { get; init; } = DecoderPanePolicy.DefaultL2InspectorDecoderPaneWidth;

        public double MulticastDecoderPaneWidth { get; init; } = DecoderPanePolicy.DefaultMulticastDecoderPaneWidth;
    }
}
