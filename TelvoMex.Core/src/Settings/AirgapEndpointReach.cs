namespace TelvoMex.Core.Settings
{
    /// <summary>
    /// Where an endpoint is allowed to be reached under air-gap settings: where an
    /// air-gap-suppressed endpoint can still be reached from.
    /// </summary>
    public enum AirgapEndpointReach
    {
        /// <summary>The application reaches it while it is running.</summary>
        ApplicationWindow = 0,

        /// <summary>Only the self-test reaches it.</summary>
        SelftestOnly = 1
    }
}
