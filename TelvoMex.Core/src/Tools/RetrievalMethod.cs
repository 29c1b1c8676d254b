/*
 * How a capture is retrieved from a device, or None.
 */
namespace TelvoMex.Core.Tools
{
    public enum RetrievalMethod
    {
        None = 0,
        BufferDump,
        DeviceExportScp,
        DeviceFileDump
    }
}
