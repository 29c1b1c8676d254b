/*
 * How far capture timestamps can be relied on: device absolute, relative to the first packet, or
 * capture start only.
 */
namespace TelvoMex.Core.Tools
{
    public enum TimestampFidelity
    {
        DeviceAbsolute = 0,
        RelativeToFirstPacket,
        CaptureStartOnly
    }
}
