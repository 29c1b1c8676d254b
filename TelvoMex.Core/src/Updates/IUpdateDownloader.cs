/*
 * Downloads an update from a URL to a destination, reporting progress and returning a result, and
 * can be cancelled.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TelvoMex.Core.Updates
{
    public interface IUpdateDownloader
    {
        Task<UpdateDownloadResult> DownloadAsync(
            string url,
            UpdateDownloadDestination destination,
            IProgress<UpdateDownloadProgress> progress,
            CancellationToken cancellationToken);
    }
}
