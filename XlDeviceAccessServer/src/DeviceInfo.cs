/*
 * Extends the brief device record with hardware type, index and serial number.
 */
namespace XlDeviceAccess.Contracts
{
    public class DeviceInfo : DeviceBrief
    {
        public uint HardwareType { get; set; }

        public uint HardwareIndex { get; set; }

        public uint SerialNumber { get; set; }
    }
}
