namespace TelvoMex.Core.IPerf;

public sealed partial class IPerfServer
{
    private sealed partial class DataPhase
    {
        /// <summary>
        /// Closes the counting: what the interval counters still hold after the last
        /// one-second report becomes the trailing interval(s), ready for
        /// <see cref="PublishFinalIntervals"/>. Runs once every byte has been counted —
        /// right after the data loop on TCP, after the receive task stops on a UDP upload.
        /// </summary>
        /// <remarks>
        /// An omitted span still open at the end is reported as its own omitted interval:
        /// ending at the omit boundary when the data phase ran past it (the counting from
        /// there on is then fresh), or at the end of the data phase when the test stopped
        /// inside the window (its bytes then stay in the summary, as
        /// <see cref="OmitExcluded"/> says). The final retransmit delta goes to the first
        /// interval built, so it is never counted twice.
        /// </remarks>
        public void SealFinalIntervals()
        {
            long endMs = (long)dataPhaseDuration.TotalMilliseconds;
            int? retransmits = finalRetransmitDelta;

            if (omittedIntervalOpen)
            {
                bool windowPassed = endMs >= omit.EndsAtMilliseconds;
                omittedLastInterval = TakeOmittedInterval(
                    windowPassed ? Math.Max(omit.EndsAtMilliseconds, lastIntervalMs) : Math.Max(endMs, lastIntervalMs),
                    retransmits);
                retransmits = null;
                // Only a window that has passed is closed; one the test stopped inside keeps its
                // bytes and time in the summary.
                if (windowPassed)
                    omittedIntervalOpen = false;
            }

            long upload = Interlocked.Exchange(ref intervalUploadBytes, 0L);
            long download = Interlocked.Exchange(ref intervalDownloadBytes, 0L);
            // Floored at 1 ms so a trailing interval's rate never divides by zero.
            double seconds = Math.Max((endMs - lastIntervalMs) / 1000d, 0.001);
            finalInterval = TcpRetransmitCollector.BuildFinalInterval(upload, download, seconds, retransmits);
            lastIntervalMs = Math.Max(lastIntervalMs, endMs);
        }
    }
}
