/*
 * Failure categories for an update download, with None at zero.
 */
namespace TelvoMex.Core.Updates
{
    public enum UpdateDownloadFailure
    {
        None = 0,
        RejectedUrl = 1,
        Offline = 2,
        HttpStatus = 3,
        Disk = 4,
        Cancelled = 5,
        Unexpected = 6
    }
}
