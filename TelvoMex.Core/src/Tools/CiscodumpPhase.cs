namespace TelvoMex.Core.Tools
{
    /// <summary>
    /// Capture steps in the order they run; Removing deletes the file on the device.
    /// </summary>
    public enum CiscodumpPhase
    {
        NotStarted = 0,
        /// <summary>The run has been asked to start and has not yet begun connecting.</summary>
        Starting,
        Connecting,
        Capturing,
        Stopping,
        Retrieving,
        Removing,
        Finished
    }
}
