using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace TelvoMex.Core.Tools
{
    public interface ICiscoFileTransfer
    {
        // Returns the number of bytes received from the device before the stream closed or ct fired.
        Task<long> DownloadAsync(string host, int port, string username, string password, string remotePath, Stream destination, CancellationToken ct);
    }
}
