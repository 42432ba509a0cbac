/*
 * Describes a USB gateway by hardware type and index, which form both its object id and its VTP
 * connection info.
 */
using System;
using Vector.VTP.Control;
using XlDeviceAccess.Shared;

namespace XlDeviceAccess.Vtp
{
    public class UsbConnectionInfo : IGatewayConnectionInfo
    {
        public string ObjectId => XlApiExtension.GetObjectId((uint)HardwareType, (uint)HardwareIndex);

        public int HardwareType { get; set; }

        public int HardwareIndex { get; set; }

        public Guid Id { get; set; }

        public VConnectionInfo ToVConnectionInfo()
        {
            // Convert.ToUInt32 throws OverflowException when either value is negative.
            return new VConnectionInfo(Convert.ToUInt32(HardwareType), Convert.ToUInt32(HardwareIndex));
        }
    }
}
