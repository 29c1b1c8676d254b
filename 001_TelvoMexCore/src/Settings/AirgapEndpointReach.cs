namespace TelvoMex.Core.Settings
{
    /// <summary>
    /// Where an endpoint is allowed to be reached under air-gap settings.
    /// </summary>
    public enum AirgapEndpointReach
    {
        ApplicationWindow = 0,
        SelftestOnly = 1
    }
}
