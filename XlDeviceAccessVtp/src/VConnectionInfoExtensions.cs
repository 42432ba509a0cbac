/*
 * Maps a VTP connection info back to the matching gateway description, USB or IP, and carries the
 * device GUID over into Id.
 */
using System;
using System.Net;
using Vector.VTP.Control;

namespace XlDeviceAccess.Vtp
{
    public static class VConnectionInfoExtensions
    {
        public static IGatewayConnectionInfo ToGatewayConnectionInfo(this VConnectionInfo info)
        {
            switch (info.ConnectionType)
            {
                case ConnectionType.UsbDevice:
                    // The GUID goes through its string form, and Guid.Parse throws FormatException
                    // if that text is not a GUID.
                    return new UsbConnectionInfo { HardwareType = (int)info.UsbHwType, HardwareIndex = (int)info.UsbHwIndex, Id = Guid.Parse(info.DeviceGuid.ToString()) };
                case ConnectionType.Ip:
                    // The port 4711 set here is never read by
                    // Ipv4ConnectionInfo.ToVConnectionInfo, which takes only the address.
                    return new Ipv4ConnectionInfo { EndPoint = new IPEndPoint(info.IpV4Address, 4711), Id = Guid.Parse(info.DeviceGuid.ToString()) };
                default:
                    // Any other connection type is rejected, and the exception message is just the
                    // parameter name.
                    throw new ArgumentException(nameof(info));
            }
        }
    }
}
