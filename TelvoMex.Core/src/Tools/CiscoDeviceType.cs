/*
 * Cisco operating system families a device can be classed as, with Unknown at zero.
 */
namespace TelvoMex.Core.Tools
{
    public enum CiscoDeviceType
    {
        Unknown = 0,
        IosClassic,
        IosXe,
        Asa,
        NxOs,
        IosXr
    }
}
